/*
 * Loads and edits an image inside a separate loader process, talking to it over redirected
 * standard input and output with BinaryFormatter-serialized messages. LoadImage starts that
 * process, so it has to run before any other command. Every command then goes through Send, which
 * writes a CommandData and reads back an OperationStatus; the commands that change the image also
 * read an ImageData. Status carries over between calls, and once it becomes Error the process has
 * been killed and later commands send nothing. Dispose also kills the process.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Runtime.Serialization.Formatters.Binary;

namespace WELLEVIK {
    public class Loader : IDisposable {
        public readonly string FileName;

        private ColorSpace RAWColorSpace;
        private Process _Process;
        private BinaryFormatter _Formatter = new BinaryFormatter();

        public Thread Thread;
        public OperationStatus Status { get; private set; }
        public Coordinates Coordinates;
        public readonly bool Recovery;
        public readonly int NoiseReduction;
        public ImageData ImageData { get; private set; }
        
        public Loader(string fileName, ColorSpace rawColorSpace, bool recovery, int noiseReduction) {
            FileName = fileName;
            // Starts as an Error-type placeholder, so a load that never succeeds still leaves a
            // non-null ImageData.
            ImageData = new ImageData() { ImageType = ImageType.Error};
            Status = OperationStatus.Success;
            RAWColorSpace = rawColorSpace;
            Recovery = recovery;
            NoiseReduction = noiseReduction;
        }

        /// <summary>
        /// Kill can throw, for example when the process has already exited. The exception is
        /// swallowed so that Dispose and the reset to null still run. With _Process null, a later
        /// Send fails and sets Error.
        /// </summary>
        private void KillProcess() {
            if (_Process != null) {
                try {
                    _Process.Kill();
                } catch {
                }

                _Process.Dispose();
                _Process = null;
            }
        }

        /// <summary>
        /// Does nothing once Status is Error. Otherwise it writes the request and then reads the
        /// reply status. Any I/O or serialization failure, including a missing process, turns into
        /// Error and kills the process.
        /// </summary>
        private void Send<T>(T data) {
            if (Status != OperationStatus.Error) {
                try {
                    _Formatter.Serialize(_Process.StandardInput.BaseStream, data);
                    Status = Receive<OperationStatus>();
                } catch {
                    Status = OperationStatus.Error;
                    KillProcess();
                }
            }
        }

        private T Receive<T>() where T : new() {
            if (Status == OperationStatus.Success) {
                try {
                    return (T)_Formatter.Deserialize(_Process.StandardOutput.BaseStream);
                } catch {
                    Status = OperationStatus.Error;
                    KillProcess();
                }
            }

            // Value types such as OperationStatus get their default. Reference types such as
            // ImageData get a fresh new T() instead, so callers never receive null even after a
            // failure.
            if (default(T) != null) return default(T);
            return new T();
        }
        
        public void LoadImage() {
            try {
                _Process = new Process();
                _Process.StartInfo.FileName = Program.Path + @"\BRIVAVIK-Loader.exe";
                // Passes the quoted file name, this process's id, the recovery flag as 1 or 0, and
                // the noise reduction level. For example: "a.raw" 1234 1 3.
                _Process.StartInfo.Arguments = "\"" + FileName + "\" " + Process.GetCurrentProcess().Id + " " + (Recovery ? "1" : "0") + " " + NoiseReduction;
                _Process.StartInfo.UseShellExecute = false;
                _Process.StartInfo.RedirectStandardInput = true;
                _Process.StartInfo.RedirectStandardOutput = true;
                _Process.StartInfo.RedirectStandardError = true;
                _Process.StartInfo.CreateNoWindow = true;
                _Process.StartInfo.WorkingDirectory = Program.Path;
                _Process.Start();
                // PriorityClass can only be set on a started process, so this has to follow Start.
                _Process.PriorityClass = ProcessPriorityClass.BelowNormal;

                Send<CommandData>(new CommandData() { Command = LoaderCommand.LoadImage, RAWColorSpace = RAWColorSpace, NoiseReduction = NoiseReduction });
                if (Status == OperationStatus.Success) {
                    ImageData = Receive<ImageData>();
                }
            } catch {
                Status = OperationStatus.Error;
                KillProcess();
            }
        }

        public void ResizeImage(int scale) {
            // If the status is Success but reading the image then fails, ImageData is replaced by
            // an empty new ImageData, not left at the previous image.
            Send<CommandData>(new CommandData() { Command = LoaderCommand.ResizeImage, Scale = scale });
            if (Status == OperationStatus.Success) {
                ImageData = Receive<ImageData>();
            }
        }

        public void RotateImage() {
            // Sends whatever Coordinates currently holds, so the caller must set that field before
            // calling.
            Send<CommandData>(new CommandData() { Command = LoaderCommand.RotateImage, Coordinates = Coordinates});
            if (Status == OperationStatus.Success) {
                ImageData = Receive<ImageData>();
            }
        }

        public void CopyImageTo(string fileName, SelectedImage selectedImage) {
            // The copy commands return no image. Their only result is Status, which callers have
            // to check.
            Send<CommandData>(new CommandData() { Command = LoaderCommand.CopyImageTo, FileName = fileName, SelectedImage = selectedImage });
        }

        public void CopyImageFrom(string fileName, SelectedImage selectedImage) {
            Send<CommandData>(new CommandData() { Command = LoaderCommand.CopyImageFrom, FileName = fileName, SelectedImage = selectedImage });
        }

        public void CopyImageToUS(string fileName, SelectedImage selectedImage) {
            Send<CommandData>(new CommandData() { Command = LoaderCommand.CopyImageToUS, FileName = fileName, SelectedImage = selectedImage });
        }

        public void CopyImageFromUS(string fileName, SelectedImage selectedImage) {
            Send<CommandData>(new CommandData() { Command = LoaderCommand.CopyImageFromUS, FileName = fileName, SelectedImage = selectedImage });
        }

        public void CopyImageYTo(string fileName, SelectedImage selectedImage) {
            Send<CommandData>(new CommandData() { Command = LoaderCommand.CopyImageYTo, FileName = fileName, SelectedImage = selectedImage });
        }

        public void CopyImageYFrom(string fileName, SelectedImage selectedImage) {
            Send<CommandData>(new CommandData() { Command = LoaderCommand.CopyImageYFrom, FileName = fileName, SelectedImage = selectedImage });
        }

        #region IDispose methods

        private bool _Disposed;

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path kills the process. _Disposed makes repeated Dispose calls
        /// harmless.
        /// </summary>
        private void Dispose(bool disposing) {
            if (!_Disposed) {
                if (disposing) {
                    KillProcess();
                }

                _Disposed = true;
            }
        }

        #endregion
    }
}
