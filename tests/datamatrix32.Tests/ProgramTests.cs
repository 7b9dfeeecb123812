namespace datamatrix.Tests
{
    using System;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using iTextSharp.text.pdf;
    using Xunit;
    using ZXing;

    /// <summary>
    /// Runs datamatrix32.exe under Mono as a user would, and checks its ASCII85 encoding.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// The program writes a JPG that decodes to the text, and the text, PDF and PostScript files
        /// made from it.
        /// </summary>
        /// <param name="text">Barcode text.</param>
        [Theory]
        [InlineData("HELLO123")]
        [InlineData("Xpdf9")]
        [InlineData("50%")]
        public void WritesAllFourFiles(string text)
        {
            string output;
            string folder = Path.Combine(Run(text, out output), @"C:\barcode");
            string jpgFile = Path.Combine(folder, text + ".jpg");
            Assert.Equal(4, Directory.GetFiles(folder).Length);
            byte[] jpg = File.ReadAllBytes(jpgFile);
            using (Bitmap bmp = new Bitmap(jpgFile))
            {
                Assert.Equal(text, new BarcodeReader { Options = { PureBarcode = true } }.Decode(bmp).Text);
                string[] sections = File.ReadAllText(Path.Combine(folder, text + ".txt")).Split(new[] { "\r\n" }, StringSplitOptions.None);
                Assert.Equal(new[] { string.Format("Dimensions: {0} x {1}", bmp.Width, bmp.Height), "ASCII85:", Program.Ascii85Encode(jpg), "HEXDECIMAL:", BitConverter.ToString(jpg).Replace("-", string.Empty) }, sections);

                PdfReader pdf = new PdfReader(Path.Combine(folder, text + ".pdf"));
                Assert.Equal(1, pdf.NumberOfPages);
                Assert.Equal(bmp.Width, pdf.GetPageSize(1).Width);
                Assert.Equal(bmp.Height, pdf.GetPageSize(1).Height);
            }

            string postScript = File.ReadAllText(Path.Combine(folder, text + ".ps"));
            Assert.StartsWith("%!PS", postScript);
            Assert.Contains("/ASCII85Decode", postScript);
        }

        /// <summary>
        /// With no argument, or more than one, the example text is used.
        /// </summary>
        [Fact]
        public void UsesExampleTextUnlessOneArgument()
        {
            foreach (string args in new[] { string.Empty, "ONE TWO" })
            {
                string output;
                string directory = Run(args, out output);
                Assert.Contains("Using example barcore content GS11536003150000010110G", output);
                Assert.True(File.Exists(Path.Combine(directory, @"C:\barcode", "GS11536003150000010110G.ps")));
            }
        }

        /// <summary>
        /// A PostScript file that can't be written is reported, with its reason, and fails the run.
        /// </summary>
        [Fact]
        public void FailedPostScriptFailsTheRun()
        {
            string output;
            string directory = Run("BLOCKED1", out output, "BLOCKED1.ps", 1);
            Assert.Contains("Install Ghostscript 32bit to produce postscript.", output);
            Assert.Contains("Ghostscript failed", output);
            Assert.True(File.Exists(Path.Combine(directory, @"C:\barcode", "BLOCKED1.pdf")));
        }

        /// <summary>
        /// Full groups, zero groups and short last groups follow the ASCII85 definition.
        /// </summary>
        [Fact]
        public void Ascii85EncodeFollowsDefinition()
        {
            Assert.Equal("9jqo^", Program.Ascii85Encode(new byte[] { 77, 97, 110, 32 }));
            Assert.Equal("z!<", Program.Ascii85Encode(new byte[] { 0, 0, 0, 0, 1 }));
            Assert.Equal("@:B", Program.Ascii85Encode(new byte[] { 97, 98 }));
            Assert.Equal("!!", Program.Ascii85Encode(new byte[] { 0 }));
            Assert.Equal("!!!!", Program.Ascii85Encode(new byte[] { 0, 0, 0 }));
            Assert.Throws<ArgumentNullException>(() => Program.Ascii85Encode(null));
        }

        /// <summary>
        /// Start datamatrix32.exe under Mono in a new working directory, with no console input.
        /// </summary>
        /// <param name="args">Command line arguments.</param>
        /// <param name="output">What the program printed.</param>
        /// <param name="blockedName">A name in the output folder that is made a folder first, or null.</param>
        /// <param name="exitCode">The exit code the run must end with.</param>
        /// <returns>The working directory.</returns>
        private static string Run(string args, out string output, string blockedName = null, int exitCode = 0)
        {
            string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(directory);
            if (blockedName != null)
            {
                Directory.CreateDirectory(Path.Combine(directory, @"C:\barcode", blockedName));
            }

            string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "datamatrix32.exe");
            ProcessStartInfo start = new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", program, args));
            start.WorkingDirectory = directory;
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Close();
                output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(exitCode, process.ExitCode);
            }

            return directory;
        }
    }
}
