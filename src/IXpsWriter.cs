/*
 * Declares turning a text label configuration into glyph fragments sized to a page, and stamping
 * those fragments plus an optional aligned barcode onto a document stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

// ReSharper disable once CheckNamespace
namespace Welletec.Pilot.Barcode
{
    public interface IXpsWriter
    {
        List<Tuple<string, Uri, Stream>> GenerateGlyphsFromTextBlocks(string textLabelsConfiguration, double pageWidth, double pageHeight);

        Stream AddTextLabelsAndBarcode(Stream sourceStream,
            List<Tuple<string, Uri, Stream>> textLabels,
            string textLabelAttrName,
            Tuple<Tuple<string, Uri, Stream>, HorizontalAlignment, VerticalAlignment, double> barcode = null);
    }
}
