/*
 * Encodes a barcode string as a GS1 Data Matrix image and writes it to one folder in several
 * forms. Main first clears earlier outputs, then encodes the bitmap and saves it as JPEG into a
 * memory stream. Those JPEG bytes feed both a text file, holding Ascii85 and hexadecimal
 * renderings, and a single-page PDF, while a JPEG file is saved straight from the bitmap. The
 * finished PDF is then handed to Ghostscript through convertToPs to make PostScript. Ascii85Encode
 * and EncodeValue share the character range and grouping set by the constants at the top of the
 * class.
 */
namespace datamatrix
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Text;
    using System.Threading;
    using DataMatrix.net;
    using Ghostscript.NET.Processor;
    using iTextSharp.text;
    using iTextSharp.text.pdf;
    using Image = iTextSharp.text.Image;
    using Rectangle = iTextSharp.text.Rectangle;

    /// <summary>
    /// Write PostScript, PDF, JPG, and texual representation.
    /// </summary>
    internal class Program
    {
        private const char c_firstCharacter = '!';
        
        /// <summary>
        /// 'u' is code 117, which is '!' (33) plus 84, the largest base-85 digit.
        /// </summary>
        private const char c_lastCharacter = 'u';
        
        /// <summary>
        /// Place weights of the five base-85 digits of a 32-bit group; the largest, 85^4 =
        /// 52,200,625, fits in a uint.
        /// </summary>
        private static readonly uint[] s_powersOf85 = { 85 * 85 * 85 * 85, 85 * 85 * 85, 85 * 85, 85, 1 };

        /// <summary>
        /// Method to convert existing file to postscript.
        /// </summary>
        /// <param name="inputFile">Input file</param>
        /// <param name="outputFile">Output postscript file name.</param>
        public static void convertToPs(string inputFile, string outputFile)
        {
            List<string> switches = new List<string>();

            // The processor is disposed when this block ends, after StartProcessing returns.
            using (GhostscriptProcessor processor = new GhostscriptProcessor())
            {
                // Ghostscript treats the first argument as the program name and skips it, so a
                // placeholder fills that slot.
                switches.Add("-ignored");
                switches.Add("-q");
                switches.Add("-dSAFER");  
                // ps2write produces PostScript, and the next switch asks it to ASCII85-encode the
                // page data.
                switches.Add("-sDEVICE=ps2write");
                switches.Add("-dASCII85EncodePages=true");
                // Ghostscript reads '%' in an output name as a page-number format, so it is doubled
                // to stand for itself.
                switches.Add(string.Format("-sOutputFile={0}", outputFile.Replace("%", "%%")));
                // -f marks the next argument as the input file to run.
                switches.Add("-f");
                switches.Add(inputFile);
                processor.StartProcessing(switches.ToArray(), null);
            }
        }

        /// <summary>
        /// Enter text, return text version of datamatrix and jpg. 
        /// </summary>
        /// <param name="args">enter barcode content pst like.</param>
        private static void Main(string[] args)
        {
            string folder = @"C:\barcode"; 
            Console.WriteLine("Sample datamatrix32.exe by J. Sample <http://www.sample-author.example>");
            Console.WriteLine(string.Empty);
            Console.WriteLine("Usage: c:\\> datamatrix32.exe barcode_string");
            Console.WriteLine("Creates a folder, c:\\barcode for all the example output; jpg, postscript, PDF, and textual.");
            Console.WriteLine(string.Empty);
            Console.WriteLine("Credits:");
            Console.WriteLine(" Datamatrix.Net: http://datamatrixnet.sourceforge.net/");
            Console.WriteLine(" Ghostscript: http://www.ghostscript.com/");
            Console.WriteLine(" Ghostscript.Net: https://ghostscriptnet.codeplex.com/");
            Console.WriteLine(" iTextSharp: http://sourceforge.net/projects/itextsharp/");
            Console.WriteLine(" Ascii85 encoding: https://github.com/LogosBible/Logos.Utility/blob/master/src/Logos.Utility/Ascii85.cs");
            // Default content, used whenever the argument count is anything other than exactly
            // one.
            string barcodeText = "GS11536003150000010110G";

            if (args.Length == 1)
            {
                // The trimmed argument becomes both the barcode data and the stem of every output
                // file name.
                barcodeText = args[0].Trim();
            }
            else
            {
                Console.WriteLine(string.Format("Using example barcore content {0}", barcodeText));
            }

            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder); 
            }

            // All four outputs share this stem: the PDF path is built first and the others swap
            // its extension, e.g. C:\barcode\ABC.pdf gives ABC.jpg, ABC.txt and ABC.ps.
            string fileName = Path.Combine(folder, string.Format("{0}.pdf", barcodeText));
            string jpgFile = Path.ChangeExtension(fileName, "jpg");
            string textFile = Path.ChangeExtension(fileName, "txt");
            string postScriptName = Path.ChangeExtension(fileName, "ps");
            List<String> filesToDelete = new List<string>();
            filesToDelete.Add(postScriptName);
            filesToDelete.Add(jpgFile);
            filesToDelete.Add(textFile);
            filesToDelete.Add(fileName);

            // Earlier outputs are removed first, so a file left from a previous run can't be
            // mistaken for one written now.
            foreach (string f in filesToDelete)
            {
                if (File.Exists(f))
                {
                    File.Delete(f);
                }
            }

            string hex = string.Empty;
            string table85 = string.Empty; 
            DmtxImageEncoder encoder = new DmtxImageEncoder();
            DmtxImageEncoderOptions options = new DmtxImageEncoderOptions();
            options.ModuleSize = 2;
            options.MarginSize = 1;
            options.BackColor = Color.White; 
            options.ForeColor = Color.Black; 
            options.Scheme = DmtxScheme.DmtxSchemeAsciiGS1;

            // The bitmap's size comes from the encoder, the content length and
            // ModuleSize/MarginSize.
            Bitmap bmp = encoder.EncodeImage(barcodeText, options);
            bmp.SetResolution(96, 96);
            using (MemoryStream ms = new MemoryStream())
            {
                bmp.Save(ms, ImageFormat.Jpeg);
                // Rewinding leaves the stream at its start for Image.GetInstance further down;
                // ToArray copies the whole buffer whatever the position.
                ms.Seek(0, SeekOrigin.Begin);
                byte[] arr = ms.ToArray();
                // Both text renderings are made from the JPEG bytes, not from the bitmap's raw
                // pixels.
                table85 = Ascii85Encode(arr);
                // BitConverter gives pairs such as "FF-D8"; removing the dashes leaves two
                // uppercase hex digits per byte.
                hex = BitConverter.ToString(arr).Replace("-", string.Empty);

                if (jpgFile.Length > 0 & jpgFile.ToLower().Contains(".jpg"))
                {
                    bmp.Save(jpgFile, ImageFormat.Jpeg);
                }

                if (textFile.Length > 0)
                {
                    string sizeInfo = string.Format("Dimensions: {0} x {1}\r\n", bmp.Width, bmp.Height);
                    // Layout: a dimensions line, an ASCII85 label and its text, then a HEXDECIMAL
                    // label and the hex string, with CRLF line breaks.
                    File.WriteAllText(textFile, string.Format("{0}ASCII85:\r\n{1}\r\nHEXDECIMAL:\r\n{2}", sizeInfo, table85, hex));
                }
                else
                {
                    Console.WriteLine(table85);
                    Console.WriteLine(hex);
                }

                if (fileName.Length > 0 & fileName.ToLower().Contains(".pdf"))
                {
                    Document document = new Document();
                    // The page is sized in points to the bitmap's pixel counts, e.g. a 40 x 40
                    // pixel bitmap gives a 40 x 40 point page, and the image is drawn from its
                    // lower-left corner.
                    document.SetPageSize(new Rectangle(0f, 0f, bmp.Width, bmp.Height));
                    document.NewPage();

                    Image image = Image.GetInstance(ms);

                    using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        using (PdfWriter writer = PdfWriter.GetInstance(document, fs))
                        {
                            document.Open();
                            image.SetAbsolutePosition(0, 0);
                            writer.DirectContent.AddImage(image);
                            // Closing the document inside the writer's block finishes the PDF
                            // before the writer and then the file stream are disposed.
                            document.Close();
                        }
                    }

                    // Any exception from the wait or the Ghostscript call lands in the catch; by
                    // then the JPG, text and PDF files are already written.
                    try
                    {
                        // The loop sleeps at least once, 2 seconds, before checking for the PDF.
                        while (true)
                        {
                            Thread.Sleep(2000);
                            if (File.Exists(fileName))
                            {
                                break;
                            }
                        }

                        // PostScript is made from the finished PDF, so the PDF has to be closed
                        // before this call.
                        convertToPs(fileName, postScriptName);
                    }
                    catch (Exception ex)
                    {
                         Console.WriteLine("Install Ghostscript 32bit to produce postscript."); 
                         Console.WriteLine(ex.Message);
                         // A nonzero exit code reports that the PostScript step did not finish,
                         // while the other outputs remain on disk.
                         Environment.ExitCode = 1;
                    }
                }

                ms.Dispose(); 
            }
        }
        
        /// <summary>
        /// Original: https://github.com/LogosBible/Logos.Utility/blob/master/src/Logos.Utility/Ascii85.cs 
        /// </summary>
        /// <param name="sb">string builder</param>
        /// <param name="value">a uint32 value</param>
        /// <param name="paddingBytes">padding bytes</param>
        private static void EncodeValue(StringBuilder sb, uint value, int paddingBytes)
        {
            char[] encodedBytes = new char[5];
            // Repeated division by 85 yields base-85 digits least significant first, so filling
            // from index 4 down puts the most significant digit first.
            for (int index = 4; index >= 0; index--)
            {
                // Each digit 0..84 is offset by c_firstCharacter, so output characters range from
                // c_firstCharacter to c_lastCharacter.
                encodedBytes[index] = (char)((value % 85) + c_firstCharacter);
                value /= 85;
            }

            if (paddingBytes != 0)
            {
                // Dropping paddingBytes characters from the end keeps the leading digits; one real
                // byte (three padding) leaves 2 of 5 characters, two leave 3, three leave 4.
                Array.Resize(ref encodedBytes, 5 - paddingBytes);
            }

            sb.Append(encodedBytes);
        }
        
        /// <summary>
        /// Encode binary into Ascii85. 
        /// Source: https://github.com/LogosBible/Logos.Utility/blob/master/src/Logos.Utility/Ascii85.cs
        /// </summary>
        /// <param name="bytes">Array of bytes.</param>
        /// <returns>Ascii85 table.</returns>
        public static string Ascii85Encode(byte[] bytes)
        {
            // A null array throws; an empty array skips the loop and yields an empty string.
            if (bytes == null)
            {
                throw new ArgumentNullException("bytes");
            }

            // Capacity estimates five characters per four bytes, e.g. 8 bytes reserve 10.
            StringBuilder sb = new StringBuilder((bytes.Length * 5) / 4);
            int padding = 0;
            uint tuple = 0;
            foreach (byte b in bytes)
            {
                // Bytes fill the tuple from the high end, the first at bits 24-31 and the fourth
                // at 0-7, so a short final group acts as if zero-padded on the right.
                tuple |= (uint)(b << (24 - (padding * 8)));
                padding += 1;

                if (padding == 4)
                {
                    // Only a complete all-zero group shrinks to 'z'; a zero partial group at the
                    // end goes through EncodeValue instead.
                    if (tuple == 0)
                    {
                        sb.Append('z');
                    }
                    else
                    {
                        EncodeValue(sb, tuple, 0);
                    }

                    // Resetting both values starts the next four-byte group empty.
                    padding = 0;
                    tuple = 0;
                }
            }

            // Worked case: 5 bytes give one full group of 5 characters, then padding is 1 here, so
            // EncodeValue drops 3 and emits 2, for 7 characters in all.
            if (padding > 0)
            {
                EncodeValue(sb, tuple, 4 - padding);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Get image code type.
        /// </summary>
        /// <param name="format">Graphic format.</param>
        /// <returns>Image code type as ImageCodecInfo</returns>
        private static ImageCodecInfo GetEncoder(ImageFormat format)
        {
            // Returns the first codec in this list whose FormatID matches the format's Guid, or
            // null when none matches.
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();
            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }

            return null;
        }
    }
}
