/*
 * Encodes text as a CODE_128 barcode and turns it into a XAML Canvas string that can hold filled
 * rectangle Paths for the bars. The Canvas is scaled and moved by the given values. Optional text
 * comes from XpsWriter.GenerateGlyphsFromTextBlock. That call returns glyph markup plus a Uri and
 * a Stream, which are handed back with the Canvas in the result. When text is shown, a transparent
 * rectangle sets the overall extent.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents.Serialization;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using ZXing;
using ZXing.Common;

namespace Welletec.Pilot.Barcode
{
    public class BarcodeCreator : IBarCodeCreator
    {
        /// <summary>
        /// Builds a CODE_128 BitMatrix with PureBarcode set, so the matrix holds only the bar
        /// modules; the path loop reads only its first row.
        /// </summary>
        internal static BitMatrix Encode(string content)
        {
            var writer = new BarcodeWriter
            {
                Format = BarcodeFormat.CODE_128,
                Options = new EncodingOptions
                {
                    PureBarcode = true,
                }
            };

            return writer.Encode(content);
        }

        /// <summary>
        /// Explicit interface member that forwards to the static method, so interface and static
        /// callers get the same output.
        /// </summary>
        Tuple<string, Uri, Stream> IBarCodeCreator.GetBarcodeInPathes(string content, string offsetX, string offsetY, string barcodeHeight, string scale, bool showText, bool textOnly)
        {
            return GetBarcodeInPathes(content, offsetX, offsetY, barcodeHeight, scale, showText, textOnly);
        }

        public static Tuple<string, Uri, Stream> GetBarcodeInPathes(string content, string offsetX, string offsetY, string barcodeHeight, string scale, bool showText, bool textOnly)
        {
            // Result used when showText is false: no glyph markup, a null Uri and a null Stream.
            var tuple = new Tuple<string, Uri, Stream>(string.Empty, null, null);
            const string PATH_FORMAT = @"<Path Data=""M {0},0 L {1},0 {1},{2} {0},{2} Z"" Fill=""#000000"" />";

            var sb = new StringBuilder();
            var matrix = Encode(content);

            // The string arguments go verbatim into the matrix "scale,0,0,scale,offsetX,offsetY"
            // (uniform scale, then translation), so they must already be invariant-culture
            // numbers.
            sb.AppendFormat(CultureInfo.InvariantCulture, "<Canvas Name=\"" + Constants.BAR_CODE_ATTRIBUTE_NAME + "\" RenderTransform=\"{2}, 0, 0, {2}, {0}, {1}\">", offsetX, offsetY, scale);
            if (!textOnly)
            {
                for (int x = 0; x < matrix.Width; x++)
                {
                    if (!matrix[x, 0])
                    {
                        continue;
                    }

                    // Merges a run of dark columns into one rectangle. Example: a row 0,1,1,0,1
                    // gives x=1 and endX=3, so one path spans 1..3. x then becomes 3, and the loop
                    // increment moves it to 4, skipping the column already known to be light.
                    int endX = GetEndX(matrix, x);
                    sb.AppendFormat(CultureInfo.InvariantCulture, PATH_FORMAT, x, endX, barcodeHeight);
                    x = endX;
                }
            }


            if (showText)
            {
                // Width equals the module count, so the centred text sits under the bars in canvas
                // units.
                var textBlock = new TextBlock
                {
                    Text = content,
                    Width = matrix.Width,
                    TextAlignment = TextAlignment.Center,
                };

                double textHeight = 0;
                if (textOnly)
                {
                    // Text-only mode replaces the block with one of no fixed width, so its extent
                    // comes from the text itself.
                    textBlock = new TextBlock
                    {
                        Text = content,
                        TextAlignment = TextAlignment.Center,
                    };
                    tuple = XpsWriter.GenerateGlyphsFromTextBlock(textBlock);
                    sb.AppendFormat(CultureInfo.InvariantCulture, "<Path Data=\"M 0,0 L {0},0 {0},{1} 0,{1} Z\" Opacity=\"0\"/>", textBlock.ActualWidth, textBlock.ActualHeight);
                }
                else
                {
                    // Throws FormatException unless barcodeHeight is an invariant-culture number;
                    // the text is placed directly below bars of this height.
                    textHeight = Convert.ToDouble(barcodeHeight, CultureInfo.InvariantCulture);
                    Canvas.SetTop(textBlock, textHeight);
                    tuple = XpsWriter.GenerateGlyphsFromTextBlock(textBlock);
                    // Transparent rectangle of width matrix.Width and height barcodeHeight plus
                    // the text height, so the Canvas extent covers both bars and text.
                    sb.AppendFormat(CultureInfo.InvariantCulture, "<Path Data=\"M 0,0 L {0},0 {0},{1} 0,{1} Z\" Opacity=\"0\"/>", matrix.Width, (textBlock.ActualHeight + textHeight));
                }

                sb.Append(tuple.Item1);
            }
            sb.Append("</Canvas>");
            return new Tuple<string, Uri, Stream>(sb.ToString(), tuple.Item2, tuple.Item3);
        }

        /// <summary>
        /// Returns the exclusive end of the dark run starting at currentPosX: the first light
        /// column after it, or matrix.Width if the run reaches the edge.
        /// </summary>
        private static int GetEndX(BitMatrix matrix, int currentPosX)
        {
            int endX = currentPosX + 1;
            while (endX < matrix.Width)
            {
                if (!matrix[endX, 0])
                {
                    break;
                }


                ++endX;
            }

            return endX;
        }
    }
}
