/*
 * Runs a child-process worker that reads serialized commands from standard input and writes
 * serialized replies to standard output with BinaryFormatter. Messenger loops over commands until
 * Close and dispatches each one to HDR generation, rotation, export of pixels to a named HDR file,
 * or saving. GenerateHDR must succeed first, because the other commands rely on _HDR and on Status
 * staying Success. Any failure sets Status to Error, after which reads stop and saves are refused.
 * Generation runs on a worker thread while the calling thread streams progress snapshots of the
 * shared StatusData, guarded by the same lock SlaveProgress takes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.IO;

namespace WELLEVIK
{
    internal class Slave
    {
        /// <summary>
        /// Both streams carry back-to-back BinaryFormatter payloads, so each reply must be sent in
        /// the order the peer expects to read it.
        /// </summary>
        private Stream _Input = Console.OpenStandardInput();
        private Stream _Output = Console.OpenStandardOutput();

        private BinaryFormatter _Formatter = new BinaryFormatter();

        /// <summary>
        /// Set by the generation worker thread and used by every later command; it is null until a
        /// generation succeeds.
        /// </summary>
        private HDRManager _HDR = null;

        /// <summary>
        /// Shared with SlaveProgress; the progress writers and the serializing thread both lock on
        /// that progress object.
        /// </summary>
        private StatusData _StatusData = new StatusData();

        /// <summary>
        /// Name of the current HDR file: a new GUID prefixed with "1" when made by GetHDRImage, or
        /// with "0" after Rotate.
        /// </summary>
        private string FileName = null;

        /// <summary>
        /// Handle from the last CreateHDRFile or OpenHDRFile call; Messenger closes it after the
        /// peer acknowledges.
        /// </summary>
        private IntPtr _HDRFile = IntPtr.Zero;

        private string _Message;

        public OperationStatus Status { get; private set; }

        public Slave()
        {
            Status = OperationStatus.Success;
        }

        /// <summary>
        /// Failures to write are swallowed, so the peer never receives that reply.
        /// </summary>
        private void Send<T>(T data)
        {
            try
            {
                this._Formatter.Serialize(this._Output, data);
            }
            catch { }
        }

        /// <summary>
        /// Reads only while Status is Success. If Status is Error or deserialization throws, it
        /// returns default(T) for value types and a new T() for reference types, so callers never
        /// see null.
        /// </summary>
        private T Receive<T>() where T : new()
        {
            if (Status == OperationStatus.Success)
            {
                try
                {
                    return (T)this._Formatter.Deserialize(this._Input);
                }
                catch { }
            }

            if (default(T) != null)
            {
                return default(T);
            }
            else
            {
                return new T();
            }
        }

        public void Messenger()
        {
            while (true)
            {
                try
                {
                    CommandData commandData = Receive<CommandData>();

                    switch (commandData.Command)
                    {
                        case LoaderCommand.GenerateHDR:
                            GenerateHDR(commandData.FileNames, commandData.Scale, commandData.Align, commandData.Deghosting, commandData.Panorama, commandData.RAWColorSpace, commandData.NoiseReduction, commandData.HDRColorProfile);
                            break;
                        case LoaderCommand.GetHDRImage:
                            GetHDRImage();
                            // If _HDR is null here, reading its size throws and the outer catch
                            // replies with OperationStatus.Error instead of an HDRFile.
                            Send(new HDRFile() { FileName = FileName, Status = Status, Width = _HDR.Size.Width, Height = _HDR.Size.Height });
                            // Waits for the peer's reply before closing the handle, so the file
                            // stays open while the peer works with it.
                            this.Receive<OperationStatus>();
                            HDREngine.CloseHDRFile(_HDRFile);
                            break;
                        case LoaderCommand.Rotate:
                            Rotate(commandData.Rotate);
                            Send(new HDRFile() { FileName = FileName, Status = Status, Width = _HDR.Size.Width, Height = _HDR.Size.Height });
                            this.Receive<OperationStatus>();
                            HDREngine.CloseHDRFile(_HDRFile);
                            break;
                        case LoaderCommand.Save:
                            // Save reports failure through its return value and _Message rather
                            // than by throwing.
                            if (Save(commandData.FileName, commandData.ImageType, commandData.Quality, commandData.ConvertProfile, Parameters.FromArray(commandData.Parameters)))
                            {
                                Send(new SaveStatus() { Status = OperationStatus.Success });
                            }
                            else
                            {
                                Send(new SaveStatus() { Status = OperationStatus.Error, Message = _Message });
                            }
                            break;
                        case LoaderCommand.Exit:
                            // Exit only answers with Error and keeps the loop running; Close is
                            // the command that ends it.
                            Send(OperationStatus.Error);
                            break;
                        case LoaderCommand.Close:
                            return;
                        default:
                            Send(OperationStatus.Error);
                            break;
                    }
                }
                catch
                {
                    // Any exception from a handler becomes a bare Error reply, and the loop
                    // continues with the next command.
                    Send(OperationStatus.Error);
                }
            }
        }

        private void GenerateHDR(List<string> files, int scale, bool align, bool deghosting, bool panorama, ColorSpace rawColorSpace, int noiseReduction, byte[] hdrColorProfile)
        {
            unsafe
            {
                StatusOperation* statusPointer = null;

                HDREngine.GetStatusPointer(&statusPointer);
            }

            SlaveProgress progress = new SlaveProgress(_StatusData);

            // Start
            Thread task = new Thread(
                new ThreadStart(
                    delegate()
                        {
                            try
                            {
                                // Sorts the caller's list in place, so the manager receives the
                                // inputs in a fixed order.
                                files.Sort();

                                // Alignment needs at least two inputs, so it is switched off for a
                                // single file.
                                if (files.Count == 1)
                                {
                                    align = false;
                                }

                                _HDR = new HDRManager(files, scale, align, deghosting, panorama, rawColorSpace, noiseReduction, hdrColorProfile);

                                // A false result is turned into an exception so that the catch
                                // below records the same Error as a thrown failure.
                                if (!_HDR.GenerateHDR(progress))
                                {
                                    _HDR.Dispose();
                                    _HDR = null;
                                }

                                if (_HDR == null)
                                {
                                    throw new Exception();
                                }
                            }
                            catch
                            {
                                _StatusData.Status = OperationStatus.Error;
                            }
                        }
                ));

            task.Start();

            // Sends a progress snapshot about every 10 ms until the worker ends. The lock matches
            // the one SlaveProgress takes, so a message never mixes fields from two updates. The
            // loop exits only once IsAlive is false, which means the worker has already finished.
            while (task.IsAlive)
            {
                lock (progress)
                {
                    Send(_StatusData);
                }

                Thread.Sleep(10);
            }

            // Status follows the worker's outcome. The final message carries Completed = true and,
            // on success, the image size, types, profile, parameters and version.
            Status = _StatusData.Status;
            _StatusData.Completed = true;

            if (Status == OperationStatus.Success)
            {
                _StatusData.Width = _HDR.Size.Width;
                _StatusData.Height = _HDR.Size.Height;
                _StatusData.ImageType = _HDR.ImageType;
                _StatusData.LoadImageType = _HDR.LoadImageType;
                _StatusData.ColorProfileData = _HDR.ColorProfileData;
                _StatusData.Parameters = _HDR.DParameters;
                _StatusData.Version = _HDR.Version;
            }

            Send(_StatusData);
        }

        public void GetHDRImage()
        {
            // A fresh name is made on every call, even when Status is already Error.
            FileName = "1" + Guid.NewGuid().ToString();

            if (Status == OperationStatus.Success)
            {
                if (_HDR != null)
                {
                    try
                    {
                        // The new file is sized from the current image and left open; Messenger
                        // closes it.
                        _HDRFile = HDREngine.CreateHDRFile(FileName, _HDR.Size.Width, _HDR.Size.Height);

                        _HDR.CopyToHDRFile(_HDRFile);
                    }
                    catch
                    {
                        Status = OperationStatus.Error;
                    }
                }
                else
                {
                    Status = OperationStatus.Error;
                }
            }
        }

        public void Rotate(Rotate rotate)
        {
            if (Status == OperationStatus.Success)
            {
                if (_HDR != null)
                {
                    try
                    {
                        // Reloads the pixels from the current file first, so the rotation works on
                        // what the file holds rather than on earlier contents of _HDR.
                        _HDRFile = HDREngine.OpenHDRFile(FileName, _HDR.Size.Width, _HDR.Size.Height);

                        _HDR.CopyFromHDRFile(_HDRFile);

                        HDREngine.CloseHDRFile(_HDRFile);

                        // The rotated image gets a new name; the old file has already been closed
                        // and is not opened again here.
                        FileName = "0" + Guid.NewGuid().ToString();

                        _HDR.Rotate(rotate);

                        // Width and height are read after rotating, so any swap caused by the
                        // rotation reaches both StatusData and the reply.
                        _StatusData.Width = _HDR.Size.Width;
                        _StatusData.Height = _HDR.Size.Height;

                        _HDRFile = HDREngine.CreateHDRFile(FileName, _HDR.Size.Width, _HDR.Size.Height);

                        _HDR.CopyToHDRFile(_HDRFile);
                    }
                    catch
                    {
                        Status = OperationStatus.Error;
                    }
                }
                else
                {
                    Status = OperationStatus.Error;
                }
            }
        }

        public bool Save(string fileName, ImageType imageType, int quality, bool convertProfile, Parameters parameters)
        {
            // Refuses without setting _Message, so the reply carries whatever message an earlier
            // failed save left.
            if (Status == OperationStatus.Error)
            {
                return false;
            }

            // Copies the request's values into the static Parameters state, then replaces its mask
            // list with the request's local masks before saving.
            Parameters.SetValues(parameters);

            try
            {
                Parameters.Masks.Clear();
                Parameters.Masks.AddRange(parameters.LocalMasks);

                // When a file exists from GetHDRImage or Rotate, its pixels are loaded into _HDR
                // before encoding; with no file, _HDR is saved as generated.
                if (FileName != null)
                {
                    _HDRFile = HDREngine.OpenHDRFile(FileName, _HDR.Size.Width, _HDR.Size.Height);

                    _HDR.CopyFromHDRFile(_HDRFile);

                    HDREngine.CloseHDRFile(_HDRFile);
                }

                switch (imageType)
                {
                    case ImageType.Jpeg:
                        _HDR.SaveJpeg(fileName, quality, convertProfile, parameters);
                        break;
                    case ImageType.Tiff8:
                        _HDR.SaveTiff8(fileName, convertProfile, parameters);
                        break;
                    case ImageType.Tiff16:
                        _HDR.SaveTiff16(fileName, convertProfile, parameters);
                        break;
                    case ImageType.BRIVAVIK:
                        _HDR.SaveBRIVAVIK(fileName, parameters);
                        break;
                    // Unknown types throw, so the catch stores the message and returns false like
                    // any other save failure.
                    default:
                        throw new Exception("Undefined image type.");
                }
            }
            catch (Exception e)
            {
                _Message = e.Message;

                return false;
            }

            return true;
        }
    }
}
