// Stand-in for the DataMatrix.net library (not served here): only the members that Program calls.
// The Data Matrix encoding itself is handed to ZXing.Net; this file draws the modules.
namespace DataMatrix.net
{
    using System.Collections.Generic;
    using System.Drawing;
    using ZXing;
    using ZXing.Common;
    using ZXing.Datamatrix;
    using ZXing.Datamatrix.Encoder;

    /// <summary>
    /// Encoding schemes of a Data Matrix symbol.
    /// </summary>
    public enum DmtxScheme
    {
        /// <summary>
        /// ASCII encodation with the GS1 leading FNC1.
        /// </summary>
        DmtxSchemeAsciiGS1
    }

    /// <summary>
    /// How a Data Matrix symbol is drawn.
    /// </summary>
    public class DmtxImageEncoderOptions
    {
        /// <summary>
        /// Gets or sets the width and height of one module in pixels.
        /// </summary>
        public int ModuleSize { get; set; }

        /// <summary>
        /// Gets or sets the margin around the symbol in pixels.
        /// </summary>
        public int MarginSize { get; set; }

        /// <summary>
        /// Gets or sets the colour of the light modules and the margin.
        /// </summary>
        public Color BackColor { get; set; }

        /// <summary>
        /// Gets or sets the colour of the dark modules.
        /// </summary>
        public Color ForeColor { get; set; }

        /// <summary>
        /// Gets or sets the encoding scheme.
        /// </summary>
        public DmtxScheme Scheme { get; set; }
    }

    /// <summary>
    /// Encodes text as a square Data Matrix image.
    /// </summary>
    public class DmtxImageEncoder
    {
        /// <summary>
        /// Encode text as a Data Matrix bitmap.
        /// </summary>
        /// <param name="val">Text to encode.</param>
        /// <param name="options">Module size, margin, colours and scheme.</param>
        /// <returns>The symbol, ModuleSize pixels a module, MarginSize pixels of margin on each side.</returns>
        public Bitmap EncodeImage(string val, DmtxImageEncoderOptions options)
        {
            Dictionary<EncodeHintType, object> hints = new Dictionary<EncodeHintType, object>();
            hints[EncodeHintType.DATA_MATRIX_SHAPE] = SymbolShapeHint.FORCE_SQUARE;
            hints[EncodeHintType.DATA_MATRIX_DEFAULT_ENCODATION] = Encodation.ASCII;
            hints[EncodeHintType.GS1_FORMAT] = options.Scheme == DmtxScheme.DmtxSchemeAsciiGS1;

            // Width and height 0 give one matrix cell per module.
            BitMatrix matrix = new DataMatrixWriter().encode(val, BarcodeFormat.DATA_MATRIX, 0, 0, hints);
            int module = options.ModuleSize;
            int margin = options.MarginSize;
            Bitmap bmp = new Bitmap((matrix.Width * module) + (2 * margin), (matrix.Height * module) + (2 * margin));
            using (Graphics graphics = Graphics.FromImage(bmp))
            using (SolidBrush brush = new SolidBrush(options.ForeColor))
            {
                graphics.Clear(options.BackColor);
                for (int y = 0; y < matrix.Height; y++)
                {
                    for (int x = 0; x < matrix.Width; x++)
                    {
                        if (matrix[x, y])
                        {
                            graphics.FillRectangle(brush, margin + (x * module), margin + (y * module), module, module);
                        }
                    }
                }
            }

            return bmp;
        }
    }
}
