/*
 * Reads the arguments of command-line mode in one pass in the constructor and leaves the results
 * in public fields for the caller. An argument that does not start with "-" becomes an input file.
 * "-o" and "-ee" take the next argument as a path, "-n" and "-x" carry a digit, and every other
 * option must match a fixed word. The first bad argument sets Error. Once the scan ends, existing
 * files are made absolute, and when no output path was given, one is built from the first file.
 */
using System.Collections.Generic;
using System.IO;

namespace WELLEVIK
{
    /// <summary>
    /// The options of command-line mode, as the help text lists them, in any letter case. Every
    /// argument that is not an option is an input file.
    /// </summary>
    public class CommandLine
    {
        public enum Preset { Default, Dramatic, Interior, LDR, Natural, Neutral, Night, Soft }

        public List<string> Files = new List<string>();
        public bool Align = true;
        public bool Deghosting = true;
        public bool PanoramaMode;
        public bool ConvertProfile;
        public string OutputFilePath;
        public string ExternalEditorPath;
        /// <summary>
        /// Set from "-n0" to "-n9", so it stays within 0 to 9; 0 when no such option is given.
        /// </summary>
        public int NoiseReduction;
        /// <summary>
        /// Set from "-x1" to "-x4"; "-x0", "-x5" or "-x12" fall through to the switch and are
        /// reported as unknown.
        /// </summary>
        public int Resize = 1;
        public Preset Parameters = Preset.Default;
        public bool Tiff;
        public bool Tiff16;
        public bool Help;
        /// <summary>
        /// The message for the first wrong argument; null when all are right.
        /// </summary>
        public string Error;

        public CommandLine(string[] args)
        {
            // The Error test ends the scan at the first bad argument, so no argument after it is
            // read, not even a file or format option.
            for (int i = 0; i < args.Length && Error == null; i++)
            {
                string arg = args[i];
                // Only the lowered copy is compared, so "-O" works like "-o"; messages quote arg
                // as typed.
                string option = arg.ToLowerInvariant();

                if (!arg.StartsWith("-"))
                    Files.Add(arg);
                else if (option == "-o" || option == "-ee")
                {
                    // A path that starts with "-" counts as missing; for example, "-o -da" gives
                    // "Missing path after -o". When a path is taken, ++i consumes it so the loop
                    // skips it.
                    if (i + 1 == args.Length || args[i + 1].StartsWith("-"))
                        Error = "Missing path after " + arg;
                    else if (option == "-o")
                        OutputFilePath = args[++i];
                    else
                        ExternalEditorPath = args[++i];
                }
                else if (option.Length == 3 && option[1] == 'n' && char.IsDigit(option[2]))
                    NoiseReduction = option[2] - '0';
                else if (option.Length == 3 && option[1] == 'x' && option[2] >= '1' && option[2] <= '4')
                    Resize = option[2] - '0';
                else
                {
                    // Only whole words match here. Later options overwrite earlier ones, so
                    // "-tiff16 -jpeg" leaves JPEG output and "-night -default" leaves the default
                    // preset.
                    switch (option)
                    {
                        case "-da": Align = false; break;
                        case "-dd": Deghosting = false; break;
                        case "-pm": PanoramaMode = true; break;
                        case "-srgb": ConvertProfile = true; break;
                        case "-h": Help = true; break;
                        case "-default": Parameters = Preset.Default; break;
                        case "-dramatic": Parameters = Preset.Dramatic; break;
                        case "-interior": Parameters = Preset.Interior; break;
                        case "-ldr": Parameters = Preset.LDR; break;
                        case "-natural": Parameters = Preset.Natural; break;
                        case "-neutral": Parameters = Preset.Neutral; break;
                        case "-night": Parameters = Preset.Night; break;
                        case "-soft": Parameters = Preset.Soft; break;
                        case "-jpeg": Tiff = false; Tiff16 = false; break;
                        case "-tiff8": Tiff = true; Tiff16 = false; break;
                        case "-tiff16": Tiff = true; Tiff16 = true; break;
                        default: Error = "Unknown option: " + arg; break;
                    }
                }
            }

            // Every file is checked, even after an error, but only the first missing one is
            // reported. A missing file stays in the list as typed.
            for (int i = 0; i < Files.Count; i++)
            {
                // The loader child runs in the program's folder, so it gets every file by its full path.
                if (File.Exists(Files[i]))
                    Files[i] = Path.GetFullPath(Files[i]);
                else if (Error == null)
                    Error = "File not found: " + Files[i];
            }

            // This runs after the whole scan, so the format option is known. For example,
            // "shots/a.jpg -tiff8" with no "-o" gives "<full folder of shots>/a_HDR.tif". With no
            // files, the output path stays null.
            if (OutputFilePath == null && Files.Count > 0)
            {
                string name = Path.GetFileNameWithoutExtension(Files[0]) + "_HDR" + (Tiff ? ".tif" : ".jpg");
                OutputFilePath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Files[0])), name);
            }
        }
    }
}
