/*
 * Console entry point for the HDR tool, which runs either as a command-line master process or,
 * when given "-slave", a process ID and a buffer name, as a helper of another process. The master
 * parses the arguments, creates shared native buffers on a background thread, merges the input
 * files into an HDR image, applies a preset and saves JPEG or TIFF output, optionally opening it
 * in an external program. The helper opens buffers under the name it was given, runs a messenger
 * on an STA thread and ends itself once the parent exits or the messenger stops. ProgressBox draws
 * the engine's progress as a dotted bar on the console.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using WELLEVIK.Properties;

namespace WELLEVIK
{
    public class Program
    {
        /// <summary>
        /// Set by the buffer thread once the native static buffers exist; volatile so other threads
        /// see the change without locking.
        /// </summary>
        public static volatile bool Init;
        /// <summary>
        /// Result of the last GenerateHDR call; null when generation failed.
        /// </summary>
        private static HDRManager _HDR;
        private static bool _Slave;

        /// <summary>
        /// The product name shown in the console title and the help text differs between helper and
        /// master mode, depending on _Slave.
        /// </summary>
        public static string Name
        {
            get
            {
                return _Slave ? "BRIVAVIK-HDR Pro v1.4.22" : "BRIVAVIK-HDR Lite v1.4.22";
            }
        }

        public static string Path
        {
            get
            {
                return System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
        }

        /// <summary>
        /// Per-user application data folder; Main creates it when it is missing.
        /// </summary>
        public static string AppDataPath
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\SNS-HDR_Lite";
            }
        }

        /// <summary>
        /// Builds the HDR image with the Adobe RGB colour space while reporting progress to a
        /// console ProgressBox; on failure the manager is disposed and _HDR is left null, which
        /// Master checks.
        /// </summary>
        public static void GenerateHDR(string[] files, bool align, int resize, bool deghosting, int noiseReduction, bool panorama)
        {
            var progressBox = new ProgressBox();
            _HDR = new HDRManager(files, resize, align, deghosting, panorama, ColorSpace.AdobeRGB, noiseReduction, null);
            if (!_HDR.GenerateHDR(progressBox))
            {
                _HDR.Dispose();
                _HDR = null;
            }
        }

        /// <summary>
        /// Runs one command-line job from start to end; any exception, including a failed
        /// generation, ends in a red error message and waits for a key press.
        /// </summary>
        unsafe private static void Master(string[] args)
        {
            new Thread(() =>
            {
                // Buffer names start with "0" followed by a new GUID, so each run gets its own
                // name; the thread is a background thread, so it does not keep the process alive.
                HDREngine.CreateStaticBuffers("0" + Guid.NewGuid(), Environment.ProcessorCount);
                Init = true;
            }) { Priority = ThreadPriority.BelowNormal, IsBackground = true }.Start();

            StatusOperation* status = null;
            HDREngine.GetStatusPointer(&status);

            try
            {
                var process = Process.GetCurrentProcess();
                // Lower priority for the whole process keeps the long HDR work behind interactive
                // programs.
                process.PriorityClass = ProcessPriorityClass.BelowNormal;

                Console.Title = Program.Name;
                var commandLine = new CommandLine(args);

                // A parse error is shown in red and waits for a key so that it stays visible, then
                // the method returns without processing anything.
                if (commandLine.Error != null)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine(commandLine.Error);
                    Console.ForegroundColor = ConsoleColor.White;
                    Console.ReadKey();
                    return;
                }

                // Usage is printed when help was asked for or no files were given; it waits for a
                // key only when no files were given.
                if (commandLine.Help || commandLine.Files.Count == 0)
                {
                    if (commandLine.Help)
                        Console.WriteLine();
                    Console.WriteLine(Program.Name);
                    Console.WriteLine("Copyright (c) 2012 John Smith");
                    Console.WriteLine("www.hdr-tool.example");
                    Console.WriteLine();
                    Console.WriteLine("Options:");
                    Console.WriteLine("-da          Disable alignment");
                    Console.WriteLine("-dd          Disable deghosting");
                    Console.WriteLine("-pm          Panorama mode");
                    Console.WriteLine("-srgb        Convert color profile to sRGB IEC61966-2.1");
                    Console.WriteLine(@"-o  ""path""   Output file name");
                    Console.WriteLine(@"-ee ""path""   Opening HDR image in external editor");
                    Console.WriteLine();
                    Console.WriteLine("Noise reduction in RAW:");
                    Console.WriteLine("-n0 -n1, ..., -n9");
                    Console.WriteLine();
                    Console.WriteLine("Size reduction:");
                    Console.WriteLine("-x1 -x2 -x3 -x4");
                    Console.WriteLine();
                    Console.WriteLine("Presets:");
                    Console.WriteLine("-default       -natural");
                    Console.WriteLine("-dramatic      -neutral");
                    Console.WriteLine("-interior      -night");
                    Console.WriteLine("-ldr           -soft");
                    Console.WriteLine();
                    Console.WriteLine("Output formats:");
                    Console.WriteLine("-jpeg     JPEG (default)");
                    Console.WriteLine("-tiff8    TIFF 8-bit format");
                    Console.Write("-tiff16   TIFF 16-bit format");
                    if (commandLine.Files.Count == 0)
                        Console.ReadKey();
                    else Console.WriteLine();
                    return;
                }

                Parameters parameters;
                // Maps the chosen preset to its parameter set; any value not listed falls back to
                // the default preset.
                switch (commandLine.Parameters)
                {
                    case CommandLine.Preset.Default: parameters = Parameters.Default; break;
                    case CommandLine.Preset.Dramatic: parameters = Parameters.Dramatic; break;
                    case CommandLine.Preset.Interior: parameters = Parameters.Interior; break;
                    case CommandLine.Preset.LDR: parameters = Parameters.LDR; break;
                    case CommandLine.Preset.Natural: parameters = Parameters.Natural; break;
                    case CommandLine.Preset.Neutral: parameters = Parameters.Neutral; break;
                    case CommandLine.Preset.Night: parameters = Parameters.Night; break;
                    case CommandLine.Preset.Soft: parameters = Parameters.Soft; break;
                    default: parameters = Parameters.Default; break;
                }

                Program.GenerateHDR(commandLine.Files.ToArray(), commandLine.Align, commandLine.Resize, commandLine.Deghosting, commandLine.NoiseReduction, commandLine.PanoramaMode);
                // A null _HDR means generation failed; throwing an exception with an empty message
                // makes the catch block print just "ERROR".
                if (_HDR != null)
                {
                    Console.WriteLine();
                    Console.Write(Language.Current.SavingImageLabel + "...");
                }
                else throw new Exception("");

                // The preset becomes the current parameter set before saving, with the same
                // parameters also handed to Save.
                Parameters.SetValues(parameters);

                Save(commandLine, parameters);

                if (commandLine.ExternalEditorPath != null)
                {
                    // The output path is quoted so that paths with spaces reach the editor as one
                    // argument; no window is created and the shell is not used.
                    var newProcess = new Process()
                    {
                        StartInfo =
                        {
                            FileName = commandLine.ExternalEditorPath,
                            Arguments = "\"" + commandLine.OutputFilePath + "\"",
                            UseShellExecute = false,
                            CreateNoWindow = true
                        }
                    };
                    newProcess.Start();
                }
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine();
                if (!String.IsNullOrEmpty(ex.Message)) Console.WriteLine("ERROR: {0}", ex.Message);
                else Console.WriteLine("ERROR");
                Console.ReadKey();
            }

            Console.ForegroundColor = ConsoleColor.White;
        }

        /// <summary>
        /// Saves _HDR in the format the command line asks for. A method of its own, so that a
        /// runtime that cannot load HDRManager fails here, inside Master's error handling, and not
        /// when it compiles Master.
        /// </summary>
        private static void Save(CommandLine commandLine, Parameters parameters)
        {
            if (commandLine.Tiff)
            {
                if (commandLine.Tiff16)
                    _HDR.SaveTiff16(commandLine.OutputFilePath, commandLine.ConvertProfile, parameters);
                else
                    _HDR.SaveTiff8(commandLine.OutputFilePath, commandLine.ConvertProfile, parameters);
            }
            else
            {
                _HDR.SaveJpeg(commandLine.OutputFilePath, 95, commandLine.ConvertProfile, parameters);
            }
        }

        /// <summary>
        /// Expects the parent process ID in args[1] and the shared buffer name in args[2]; a
        /// non-numeric ID makes Int32.Parse throw before any thread starts.
        /// </summary>
        unsafe private static void Slave(string[] args)
        {
            Process process = Process.GetProcessById(Int32.Parse(args[1]));

            Thread thrSetBuffers = new Thread(() =>
                {
                    HDREngine.OpenStaticBuffers(args[2]);
                    Init = true;
                });
            thrSetBuffers.Priority = ThreadPriority.BelowNormal;
            thrSetBuffers.Start();

            Thread thrMessenger = new Thread(() =>
                {
                    Slave messenger = new Slave();
                    messenger.Messenger();
                });
            // The messenger runs on its own STA thread, while this thread only polls every 100 ms
            // until the parent has exited or the messenger thread has ended.
            thrMessenger.SetApartmentState(ApartmentState.STA);
            thrMessenger.Start();

            while (!process.HasExited && thrMessenger.IsAlive) Thread.Sleep(100);

            if (thrMessenger.IsAlive) thrMessenger.Abort();

            try
            {
                // Killing the current process ends it at once, including the buffer thread, which
                // is not a background thread; any failure of the kill is ignored.
                Process.GetCurrentProcess().Kill();
            }
            catch { }
        }

        [STAThread]
        private static void Main(string[] args)
        { 
            // The interface language is set from the saved culture before either mode starts.
            WELLEVIK.Language.Set(Settings.Default.UICulture);

            if (!Directory.Exists(AppDataPath))
                Directory.CreateDirectory(AppDataPath);

            // Helper mode needs exactly three arguments with "-slave" first, in any letter case;
            // every other command line runs as master.
            if ((args.Length == 3) && (args[0].ToLower() == "-slave"))
            {
                _Slave = true;
                Slave(args);
            }
            else Master(args);
        }

        /// <summary>
        /// Progress reporter that draws a dotted bar on one console line of at most 79 characters:
        /// the label followed by dots in proportion to Position over Maximum.
        /// </summary>
        private class ProgressBox : IProgress
        {
            private delegate void InitHandler(string label, int max);
            private delegate void SetValueHandler(int value);
            private delegate void SetAllValuesHandler(string label, int maxValue, int value);
            private delegate void IncreaseHandler();
            private delegate void HideHandler();
            private delegate void CloseHandler(bool result);  

            public event EventHandler Cancel;

            private int Maximum, Position, Current;
            private bool Result;

            private string Label;

            /// <summary>
            /// Volatile because Close and Show can run on different threads, and Show polls this
            /// flag.
            /// </summary>
            private volatile bool _Close;

            /// <summary>
            /// Before a new stage starts, the previous label's line is filled with dots to full
            /// width and ended, so each finished stage stays on screen as a complete bar.
            /// </summary>
            public void Init(string label, int max)
            {
                if (Label != null)
                {
                    Current = 79 - Label.Length;
                    StringBuilder sb = new StringBuilder();
                    sb.Append(Label);
                    for (int i = 0; i < Current; ++i)
                        sb.Append(".");
                    Console.Write("\r{0}", (sb.Length < 80) ? sb.ToString() : sb.ToString().Substring(0, 79));
                    Console.WriteLine();
                }
                Console.Write(label);
                Maximum = max;
                Position = 0;
                Label = label;
            }

            public void SetValue(int value)
            {
                Position = value;
                // Number of dots for the current value, e.g. a 19-character label, Maximum 200 and
                // value 100 give (60 * 100) / 200 = 30 dots; the line is redrawn with a carriage
                // return only when that count changes.
                int i = ((79 - Label.Length) * Position) / Maximum;
                if (i != Current)
                {
                    Current = i;
                    StringBuilder sb = new StringBuilder();
                    sb.Append(Label);
                    for (int j = 0; j < Current; ++j)
                        sb.Append(".");
                    // Output longer than 79 characters is cut to 79 so the bar stays on one line.
                    Console.Write("\r{0}", (sb.Length < 80) ? sb.ToString() : sb.ToString().Substring(0, 79));
                }
            }

            public void SetValue(string label, int maxValue, int value)
            {
            }

            /// <summary>
            /// Same redraw as SetValue, advancing the position by one step.
            /// </summary>
            public void Increase()
            {
                ++Position;
                int i = ((79 - Label.Length) * Position) / Maximum;
                if (i != Current)
                {
                    Current = i;
                    StringBuilder sb = new StringBuilder();
                    sb.Append(Label);
                    for (int j = 0; j < Current; ++j)
                        sb.Append(".");
                    Console.Write("\r{0}", (sb.Length < 80) ? sb.ToString() : sb.ToString().Substring(0, 79));
                }
            }

            public void Hide()
            {
            }

            /// <summary>
            /// Blocks the caller, polling every 10 ms, until Close has been called, then returns
            /// the result passed to Close.
            /// </summary>
            public bool Show()
            {
                while (!_Close) Thread.Sleep(10);
                return Result;
            }

            /// <summary>
            /// Result is stored before _Close is set, so a Show that sees the flag also sees the
            /// result.
            /// </summary>
            public void Close(bool result)
            {
                Result = result;
                _Close = true;
            }

            public void Dispose()
            {
            }
        }
    } 
}
