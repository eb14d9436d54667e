/*
 * Implements IProgress for the worker process by writing progress into the StatusData that Slave
 * serializes, rather than showing any window. Every update locks on this object, which is the same
 * monitor Slave holds while sending, so each snapshot is consistent. Show blocks, polling every 10
 * ms, until Close supplies the result.
 */
using System;
using System.Threading;

namespace WELLEVIK
{
    internal class SlaveProgress : IProgress
    {
        private delegate void InitHandler(string label, int max);
        private delegate void IncreaseHandler();
        private delegate void SetValueHandler(int value);
        private delegate void SetAllValuesHandler(string label, int maxValue, int value);

        private delegate void CloseHandler(bool result);
        private delegate void HideHandler();

        private StatusData _Status;

        private bool Result;

        /// <summary>
        /// Volatile so that the polling loop in Show sees the flag when another thread sets it.
        /// </summary>
        private volatile bool _Close;

        public SlaveProgress(StatusData status)
        {
            this._Status = status;
        }

        public event EventHandler Cancel;

        public void Init(string label, int max)
        {
            // Starting a new operation resets Value to zero against the new maximum.
            lock (this)
            {
                this._Status.Operation = label;
                this._Status.MaxValue = max;
                this._Status.Value = 0;
            }
        }

        public void SetValue(int value)
        {
            lock (this)
            {
                this._Status.Value = value;
            }
        }

        public void SetValue(string label, int maxValue, int value)
        {
            lock (this)
            {
                if (this._Status.Operation != label)
                {
                    this._Status.Operation = label;
                }

                if (this._Status.MaxValue != maxValue)
                {
                    this._Status.MaxValue = maxValue;
                }

                if (this._Status.Value != value)
                {
                    this._Status.Value = value;
                }
            }
        }

        public void Increase()
        {
            lock (this)
            {
                // The lock is needed because ++ is a read-modify-write that is not atomic.
                this._Status.Value++;
            }
        }

        public void ErrorMessage(string message)
        {
            lock (this)
            {
                this._Status.ErrorMessage = message;
            }
        }

        /// <summary>
        /// No window exists, so hiding and disposing do nothing; Cancel is not raised anywhere in
        /// this class.
        /// </summary>
        public void Hide()
        {
        }

        public bool Show()
        {
            while (!this._Close)
            {
                Thread.Sleep(10);
            }

            return this.Result;
        }

        public void Close(bool result)
        {
            // Result is written before the volatile flag, so once Show reads _Close as true it
            // also sees this result.
            this.Result = result;

            this._Close = true;
        }

        public void Dispose()
        {
        }
    }
}
