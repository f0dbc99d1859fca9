/*
 * Adds a barcode and text labels to an XPS document and writes the result to a new file. The input
 * is read once into a byte array, and each XpsWriter call gets its own MemoryStream over those
 * bytes, so no call sees a position left by another. A document that already has the barcode
 * canvas is left as it is. Otherwise the first page's size scales the text labels, and the barcode
 * placement comes from the configuration XML.
 */
using System;
using System.IO;
using System.Xml.Linq;

namespace Welletec.Pilot.Barcode.Example
{
    public static class Program
    {
        // Offsets and height accept units; with Right and Bottom, negative offsets move the barcode in from the corner.
        private const string BARCODE_CONFIGURATION =
            "<Barcode OffsetX=\"-1cm\" OffsetY=\"-1cm\" Height=\"1cm\" Scale=\"0.8\" HorizontalAlignment=\"Right\" VerticalAlignment=\"Bottom\" />";

        // Canvas positions are in millimetres.
        private const string TEXT_LABELS_CONFIGURATION =
            "<TextBlocks><TextBlock Text=\"Checked\" FontSize=\"16\" Canvas.Left=\"20\" Canvas.Top=\"15\" Angle=\"-15\" /></TextBlocks>";

        [STAThread]
        public static int Main(string[] args)
        {
            // Any argument count other than three prints usage and returns 1.
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: Example input.xps output.xps CONTENT");
                return 1;
            }

            var source = File.ReadAllBytes(args[0]);
            // No output file is created in this case, and the exit code is still 0.
            if (XpsWriter.HasCanvasWithName(new MemoryStream(source), Constants.BAR_CODE_ATTRIBUTE_NAME))
            {
                Console.WriteLine("{0} has a barcode already.", args[0]);
                return 0;
            }

            // Only the first page's width and height are read, and they are used for the text
            // labels below.
            var pageSize = XpsWriter.GetFirstPageWidthAndHeight(new MemoryStream(source));
            var placement = XElement.Parse(BARCODE_CONFIGURATION).ToBarCode();
            var barcode = BarcodeCreator.GetBarcodeInPathes(args[2], placement.OffsetX, placement.OffsetY, placement.Height,
                placement.Scale, placement.ShowText, placement.TextOnly);

            IXpsWriter xpsWriter = new XpsWriter();
            var textLabels = xpsWriter.GenerateGlyphsFromTextBlocks(TEXT_LABELS_CONFIGURATION, pageSize.Item1, pageSize.Item2);
            // The barcode's horizontal and vertical alignment and its angle come from the same
            // placement as its offsets.
            using (var result = xpsWriter.AddTextLabelsAndBarcode(new MemoryStream(source), textLabels, Constants.TEXT_LABEL_ATTRIBUTE_NAME,
                Tuple.Create(barcode, placement.HorizontalAlignment, placement.VerticalAlignment, placement.Angle)))
            using (var output = File.Create(args[1]))
            {
                result.CopyTo(output);
            }

            return 0;
        }
    }
}
