/*
 * Tests the command-line parser directly and the built program end to end. The cases cover options
 * in any letter case, later options overriding earlier ones, default output paths beside the first
 * input, relative input paths and the exact error text for bad arguments.
 */
using System.IO;
using Xunit;

namespace WELLEVIK.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void HelpWithAFilePrintsTheOptions()
        {
            string file = TestFiles.Pattern("help.jpg", 16, 16, 1);
            int exitCode;
            // Runs the built program under mono as a separate process, with both paths quoted so
            // spaces survive. This lets the test check the exit code and the printed help.
            string output = TestFiles.Run("mono", "\"" + Path.Combine(Program.Path, "BRIVAVIK-HDR.exe") + "\" -h \"" + file + "\"", out exitCode);

            Assert.Equal(0, exitCode);
            Assert.Contains("Options:", output);
            Assert.Contains("-tiff16   TIFF 16-bit format", output);
        }

        [Fact]
        public void ParsesOptionsInAnyLetterCase()
        {
            string a = TestFiles.Pattern("a.jpg", 16, 16, 1);
            string b = TestFiles.Pattern("b.jpg", 16, 16, 1);

            // Glued numbers carry the value: -x2 sets Resize to 2 and -n3 sets NoiseReduction to
            // 3. -DA and -dd turn off alignment and deghosting, which are on by default, as the
            // last case shows.
            CommandLine commandLine = new CommandLine(new[] { "-x2", "-DRAMATIC", "-tiff16", "-o", "out.tif", "-DA", "-dd", "-Pm", "-srgb", "-n3", "-ee", "editor", a, b });

            Assert.Null(commandLine.Error);
            Assert.Equal(new[] { a, b }, commandLine.Files);
            Assert.Equal(2, commandLine.Resize);
            Assert.Equal(3, commandLine.NoiseReduction);
            Assert.Equal(CommandLine.Preset.Dramatic, commandLine.Parameters);
            Assert.True(commandLine.Tiff && commandLine.Tiff16);
            Assert.Equal("out.tif", commandLine.OutputFilePath);
            Assert.Equal("editor", commandLine.ExternalEditorPath);
            Assert.False(commandLine.Align || commandLine.Deghosting);
            Assert.True(commandLine.PanoramaMode && commandLine.ConvertProfile);
            Assert.False(commandLine.Help);

            // -tiff8 comes after -tiff16, so the later option wins and the 16-bit flag is cleared.
            commandLine = new CommandLine(new[] { "-tiff16", "-neutral", "-tiff8", a });

            Assert.Equal(CommandLine.Preset.Neutral, commandLine.Parameters);
            Assert.True(commandLine.Tiff && !commandLine.Tiff16);
            // With no -o, the output goes beside the first input, named after it with _HDR and the
            // chosen format's extension.
            Assert.Equal(Path.Combine(TestFiles.Folder, "a_HDR.tif"), commandLine.OutputFilePath);

            string folder = Directory.GetCurrentDirectory();
            // The working directory is process-wide, so finally restores it even if parsing
            // throws. A bare file name must still come back as the full path.
            Directory.SetCurrentDirectory(TestFiles.Folder);
            try
            {
                commandLine = new CommandLine(new[] { "a.jpg" });
            }
            finally
            {
                Directory.SetCurrentDirectory(folder);
            }

            Assert.Equal(new[] { a }, commandLine.Files);
            Assert.True(commandLine.Align && commandLine.Deghosting && !commandLine.Tiff);
            Assert.Equal(1, commandLine.Resize);
            Assert.Equal(0, commandLine.NoiseReduction);
            Assert.Equal(CommandLine.Preset.Default, commandLine.Parameters);
            Assert.Equal(Path.Combine(TestFiles.Folder, "a_HDR.jpg"), commandLine.OutputFilePath);
        }

        [Theory]
        [InlineData("-zz", "Unknown option: -zz")]
        [InlineData("-x5", "Unknown option: -x5")]
        [InlineData("-o", "Missing path after -o")]
        [InlineData("-ee", "Missing path after -ee")]
        [InlineData("missing.jpg", "File not found: missing.jpg")]
        public void WrongArgumentsGiveAnError(string argument, string error)
        {
            string a = TestFiles.Pattern("error.jpg", 16, 16, 1);

            // The valid file comes first, so the reported error can only come from the argument
            // under test.
            Assert.Equal(error, new CommandLine(new[] { a, argument }).Error);
        }
    }
}
