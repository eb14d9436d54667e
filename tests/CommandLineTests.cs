using System.Diagnostics;
using System.IO;
using Xunit;

namespace WELLEVIK.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void HelpWithAFilePrintsTheOptions()
        {
            string file = TestImages.Pattern("help.jpg", 16, 16, 1);
            Process process = new Process();
            process.StartInfo.FileName = "mono";
            process.StartInfo.Arguments = "\"" + Path.Combine(Program.Path, "BRIVAVIK-HDR.exe") + "\" -h \"" + file + "\"";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardInput = true;
            process.Start();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            Assert.Equal(0, process.ExitCode);
            Assert.Contains("Options:", output);
            Assert.Contains("-tiff16   TIFF 16-bit format", output);
        }

        [Fact]
        public void ParsesOptionsInAnyLetterCase()
        {
            string a = TestImages.Pattern("a.jpg", 16, 16, 1);
            string b = TestImages.Pattern("b.jpg", 16, 16, 1);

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

            commandLine = new CommandLine(new[] { "-tiff16", "-neutral", "-tiff8", a });

            Assert.Equal(CommandLine.Preset.Neural, commandLine.Parameters);
            Assert.True(commandLine.Tiff && !commandLine.Tiff16);
            Assert.Equal(Path.Combine(TestImages.Folder, "a_HDR.tif"), commandLine.OutputFilePath);

            commandLine = new CommandLine(new[] { a });

            Assert.True(commandLine.Align && commandLine.Deghosting && !commandLine.Tiff);
            Assert.Equal(1, commandLine.Resize);
            Assert.Equal(0, commandLine.NoiseReduction);
            Assert.Equal(CommandLine.Preset.Default, commandLine.Parameters);
            Assert.Equal(Path.Combine(TestImages.Folder, "a_HDR.jpg"), commandLine.OutputFilePath);
        }

        [Theory]
        [InlineData("-zz", "Unknown option: -zz")]
        [InlineData("-x5", "Unknown option: -x5")]
        [InlineData("-o", "Missing path after -o")]
        [InlineData("-ee", "Missing path after -ee")]
        [InlineData("missing.jpg", "File not found: missing.jpg")]
        public void WrongArgumentsGiveAnError(string argument, string error)
        {
            string a = TestImages.Pattern("error.jpg", 16, 16, 1);

            Assert.Equal(error, new CommandLine(new[] { a, argument }).Error);
        }
    }
}
