/*
 * Defines building barcode markup from content and layout settings, returned as a tuple of markup
 * string, resource URI and stream.
 */
using System;
using System.IO;

// ReSharper disable once CheckNamespace
namespace Welletec.Pilot.Barcode
{
    public interface IBarCodeCreator
    {
        Tuple<string, Uri, Stream> GetBarcodeInPathes(string content, string offsetX, string offsetY, string barcodeHeight, string scale, bool showText, bool textOnly);
    }
}
