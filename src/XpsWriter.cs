/*
 * Stamps text labels and a barcode onto the first page of an XPS package held in a stream. Label
 * configuration XML is turned into WPF TextBlocks. Each block is written through the XPS document
 * writer into a scratch in-memory package built from a blank one-page template. The resulting
 * Glyphs markup is cut out, wrapped in a positioned Canvas and returned with its font part.
 * AddTextLabelsAndBarcode then puts those fragments and fonts into a package opened over a memory
 * stream made from the source, aligns the barcode against the page size, and links the fonts to
 * the page. Scratch packages are registered in PackageStore under random URIs and removed again in
 * finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Printing;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Drawing;
using Welletec.Pilot.XpsRender.Converters;
using Welletec.Pilot.XpsRender.Tools;
using Size = System.Windows.Size;

// ReSharper disable once CheckNamespace
namespace Welletec.Pilot.Barcode
{
    /// <summary>
    /// Implements IXpsWriter; the class has no fields and every helper is static, so no state is
    /// kept between calls.
    /// </summary>
    public class XpsWriter : IXpsWriter
    {
        /// <summary>
        /// Returns the source stream unchanged when there is nothing to add or the package has no
        /// fixed page; otherwise returns a rewound memory stream holding the edited package. In
        /// each tuple Item1 is XML markup, Item2 a font part URI and Item3 the font data; those
        /// font streams are disposed as they are copied, so callers cannot reuse them.
        /// </summary>
        public Stream AddTextLabelsAndBarcode(Stream sourceStream,
            List<Tuple<string, Uri, Stream>> textLabels,
            string textBlockCanvasName,
            Tuple<Tuple<string, Uri, Stream>, HorizontalAlignment, VerticalAlignment, double> barcode = null)
        {
            if (textLabels == null && barcode == null)
                return sourceStream;

            // Создадим копию потока, чтобы можно было писать в поток пакета
            MemoryStream memoryStream = sourceStream.CreateMemoryStream();

            // The source package is only read, for its first page XML, while every write goes to
            // the package over the memory stream; both must stay open until the page and its
            // relationships are written.
            using (Package sourcePackage = Package.Open(sourceStream))
            {
                using (Package resultPackage = Package.Open(memoryStream, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    // Для текста со штампов нужно добавим соответствующие шрифты
                    var fontParts = new List<PackagePart>();
                    if (textLabels?.Any() ?? false)
                    {
                        foreach (var textLabel in textLabels)
                        {
                            // Labels lacking a font URI or stream add no font part, but their
                            // markup is still placed on the page by GetLabelsInCanvas.
                            if (textLabel != null && textLabel.Item2 != null && textLabel.Item3 != null)
                            {
                                fontParts.Add(AddFontResourceToPackage(resultPackage, textLabel.Item2, textLabel.Item3));
                            }
                        }
                    }

                    // Для штрихкода добавим шрифт штрихкодов
                    if (barcode != null && barcode.Item1 != null && barcode.Item1.Item2 != null && barcode.Item1.Item3 != null)
                    {
                        fontParts.Add(AddFontResourceToPackage(resultPackage, barcode.Item1.Item2, barcode.Item1.Item3));
                    }

                    // Получаем первую страницу документа
                    var firstPage = sourcePackage.GetParts().FirstOrDefault(sourcePart => sourcePart.ContentType == "application/vnd.ms-package.xps-fixedpage+xml");
                    // Without a fixed page nothing is stamped and the original stream is returned.
                    if (firstPage == null)
                        return sourceStream;
                    
                    // получаем xml тэга первой страницы документа
                    var firstPageXml = XElement.Load(firstPage.GetStream());
                    var xNamespace = firstPageXml.GetDefaultNamespace();
                    var docWidthAttribute = firstPageXml.Attribute("Width");
                    // A missing Width or Height reads as 0, so alignment then works against a
                    // zero-sized page; for example, Right alignment puts the barcode at minus its
                    // width plus its own offset.
                    var docWidth = docWidthAttribute != null ? Double.Parse(docWidthAttribute.Value, CultureInfo.InvariantCulture) : 0;
                    var docHeightAttribute = firstPageXml.Attribute("Height");
                    var docHeight = docHeightAttribute != null ? Double.Parse(docHeightAttribute.Value, CultureInfo.InvariantCulture) : 0;
                    // Replaces the barcode tuple through ref so its markup carries the aligned
                    // RenderTransform; this must happen before the barcode XML is parsed below.
                    AlignBarcodeOnPage(docWidth, docHeight, ref barcode);

                    // Парсим текст со штампов
                    var parseXml = TryParseXml(GetLabelsInCanvas(textLabels, textBlockCanvasName));

                    if (parseXml != null)
                        firstPageXml.Add(parseXml);

                    if (barcode != null && barcode.Item1 != null)
                    {
                        // Парсим штрихкод
                        var barcodeXml = TryParseXml(barcode.Item1.Item1);

                        if (barcodeXml != null)
                            firstPageXml.Add(barcodeXml);
                    }

                    // Appended fragments are parsed without a namespace; renaming every element
                    // into the page's default namespace makes them FixedPage content when saved,
                    // instead of elements written with an empty xmlns.
                    foreach (var element in firstPageXml.DescendantsAndSelf())
                    {
                        element.Name = xNamespace + element.Name.LocalName;
                    }

                    // добавляем созданные тэги в первую страницу
                    var firstPagePart = resultPackage.GetPart(firstPage.Uri);
                    // FileMode.Create replaces the part's previous content with the edited XML.
                    using (var stream = firstPagePart.GetStream(FileMode.Create))
                    {
                        firstPageXml.Save(stream);
                    }

                    // Добавим созданные ресурсы в первую страницу
                    foreach (var part in fontParts)
                    {
                        // Each font part is linked from the page by a required-resource
                        // relationship, the XPS way of declaring a resource a page uses.
                        firstPagePart.CreateRelationship(part.Uri, TargetMode.Internal,
                            "http://schemas.microsoft.com/xps/2005/06/required-resource");
                    }
                }
            }

            // Rewound so the caller reads the package from the start; the packages are already
            // disposed here, which flushes their content into the stream.
            memoryStream.Position = 0;

            return memoryStream;
        }

        /// <summary>
        /// Uses a zero page size and zero angle; Left and Top then give an offset of 0, while
        /// Center with ActualWidth 100 and left 10 gives 0 - 50 + 10 = -40.
        /// </summary>
        public static Tuple<string, Uri, Stream> GenerateGlyphsFromTextBlock(TextBlock textBlock)
        {
            return GenerateGlyphsFromTextBlock(textBlock, 0, 0, 0);
        }

        /// <summary>
        /// Returns the Canvas markup with Glyphs, the font part URI and a font stream; the URI and
        /// stream are null when the rendered page has no font part. The block is laid out in a
        /// scratch package registered under packageUri, which the finally block unregisters even on
        /// failure.
        /// </summary>
        public static Tuple<string, Uri, Stream> GenerateGlyphsFromTextBlock(TextBlock textBlock, double pageWidth, double pageHeight, double angle)
        {
            var packageUri = IoUtils.GetRandomPackageUri();

            try
            {
                using (var package = WriteToEmptyXpsPackage(packageUri, new[] {textBlock}))
                {
                    var resultXmlString = new StringBuilder();
                    var canvasWriter = XmlWriter.Create(resultXmlString, new XmlWriterSettings() { OmitXmlDeclaration = true, ConformanceLevel = ConformanceLevel.Fragment });

                    // Canvas.GetTop and GetLeft return NaN for unset positions, which would poison
                    // the transform, so unset counts as 0.
                    var textBlockTop = Canvas.GetTop(textBlock);
                    var textBlockLeft = Canvas.GetLeft(textBlock);
                    textBlockTop = double.IsNaN(textBlockTop) ? 0 : textBlockTop;
                    textBlockLeft = double.IsNaN(textBlockLeft) ? 0 : textBlockLeft;

                    // Writes the opening Canvas tag with the placement transform; the matching
                    // close tag is written after the Glyphs are copied.
                    AlignTextBlockOnPage(canvasWriter, textBlock, pageWidth, pageHeight, textBlockLeft, textBlockTop, angle);

                    var pagePart = package.GetParts().FirstOrDefault(p => p.ContentType == "application/vnd.ms-package.xps-fixedpage+xml");
                    var fontPart = package.GetParts().FirstOrDefault(p => p.ContentType == "application/vnd.ms-package.obfuscated-opentype");

                    // The font is taken via CreateMemoryStream while the package is still open,
                    // since the package is disposed before the tuple is used.
                    var fontStream = fontPart?.GetStream().CreateMemoryStream();

                    using (var reader = XmlReader.Create(pagePart.GetStream()))
                    {
                        while (reader.Read())
                        {
                            // ReadOuterXml already moves the reader to the node after the element,
                            // so this inner loop catches back-to-back Glyphs that the outer Read
                            // would otherwise step over.
                            while (reader.Name.Equals("Glyphs"))
                                canvasWriter.WriteRaw(reader.ReadOuterXml());
                        }

                        canvasWriter.WriteRaw("</Canvas>");

                        canvasWriter.Close();
                        return new Tuple<string, Uri, Stream>(resultXmlString.ToString(), fontPart?.Uri, fontStream);
                    }
                }
            }
            finally
            {
                PackageStore.RemovePackage(packageUri);
            }
        }

        /// <summary>
        /// Builds a translation that places the block inside a page of the given size, then rotates
        /// it by angle degrees about the block's centre. Example: pageWidth 800, ActualWidth 200,
        /// left 10: Center gives 800/2 - 200/2 + 10 = 310, Right gives 800 - 200 + 10 = 610. Left,
        /// Top and Stretch keep an offset of 0. Any other enum value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static void AlignTextBlockOnPage(XmlWriter xmlWriter, TextBlock textBlock, double pageWidth, double pageHeight, double left, double top, double angle)
        {
            // Создадим матрицу преобразований
            var renderMatrix = new double[]
            {
                1, 0, 0,
                1, 0, 0
            };

            // Вычислим смещения до верхнего левого угла документа
            switch (textBlock.HorizontalAlignment)
            {
                // Index 4 is OffsetX and index 5 is OffsetY, following the M11, M12, M21, M22,
                // OffsetX, OffsetY order that Matrix takes.
                case HorizontalAlignment.Center:
                    {
                        renderMatrix[4] = pageWidth/2 - textBlock.ActualWidth/2 + left;
                        break;
                    }
                    
                case HorizontalAlignment.Right:
                    {
                        renderMatrix[4] = pageWidth - textBlock.ActualWidth + left;
                        break;
                    }
                    
                case HorizontalAlignment.Left:
                case HorizontalAlignment.Stretch:
                    {
                        break;
                    }
                    
                default:
                    throw new ArgumentOutOfRangeException();
            }

            switch (textBlock.VerticalAlignment)
            {
                case VerticalAlignment.Center:
                    {
                        renderMatrix[5] = pageHeight/2 - textBlock.ActualHeight/2 + top;
                        break;
                    }
                    
                case VerticalAlignment.Bottom:
                    {
                        renderMatrix[5] = pageHeight - textBlock.ActualHeight + top;
                        break;
                    }
                    
                case VerticalAlignment.Top:
                case VerticalAlignment.Stretch:
                    {
                        break;
                    }
                    
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Применим преобразование
            var textBlockMatrix = new Matrix(renderMatrix[0], renderMatrix[1], renderMatrix[2], renderMatrix[3], renderMatrix[4],
                renderMatrix[5]);

            // RotateAt appends the rotation after the translation, so the pivot is given in page
            // coordinates: the offset plus half the block's size.
            textBlockMatrix.RotateAt(angle, renderMatrix[4] + textBlock.ActualWidth/2, renderMatrix[5] + textBlock.ActualHeight/2);

            // The tag is written raw and left open; invariant culture keeps '.' as the decimal
            // separator in the transform.
            xmlWriter.WriteRaw(string.Format(CultureInfo.InvariantCulture, "<Canvas RenderTransform=\"{0}, {1}, {2}, {3}, {4}, {5}\">",
                textBlockMatrix.M11, textBlockMatrix.M12, textBlockMatrix.M21, textBlockMatrix.M22, textBlockMatrix.OffsetX, textBlockMatrix.OffsetY));
        }

        /// <summary>
        /// Any failure, including null or empty input and malformed markup, yields null instead of
        /// an exception; callers treat null as nothing to add.
        /// </summary>
        public static XElement TryParseXml(string xml)
        {
            try
            {
                return XElement.Parse(xml);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null for Stream.Null; missing Width or Height attributes read as 0. Only the
        /// first fixed-page part returned by GetParts is measured.
        /// </summary>
        public static Tuple<double, double> GetFirstPageWidthAndHeight(Stream docStream)
        {
            // Проверка потока в пользовательском коде
            if (docStream == Stream.Null)
                return null;

            using (var sourcePackage = Package.Open(docStream))
            {
                // Получаем первую страницу документа
                var firstPage = sourcePackage.GetParts().FirstOrDefault(sourcePart => sourcePart.ContentType == "application/vnd.ms-package.xps-fixedpage+xml");

                // парсим xml тэга первой страницы документа
                var firstPageXml = XElement.Load(firstPage.GetStream());
                var docWidthAttribute = firstPageXml.Attribute("Width");
                var docWidth = docWidthAttribute != null ? Double.Parse(docWidthAttribute.Value, CultureInfo.InvariantCulture) : 0;
                var docHeightAttribute = firstPageXml.Attribute("Height");
                var docHeight = docHeightAttribute != null ? Double.Parse(docHeightAttribute.Value, CultureInfo.InvariantCulture) : 0;

                return new Tuple<double, double>(docWidth, docHeight);
            }
        }

        /// <summary>
        /// Scans every fixed page for an element whose qualified name is exactly Canvas and whose
        /// Name attribute equals name, using an ordinal, case-sensitive comparison; returns on the
        /// first hit.
        /// </summary>
        public static bool HasCanvasWithName(Stream docStream, string name)
        {
            if (docStream == Stream.Null)
                return false;

            // Для каждой страницы
            using (var sourcePackage = Package.Open(docStream))
            {
                foreach (var page in sourcePackage.GetParts().Where(sourcePart => sourcePart.ContentType == "application/vnd.ms-package.xps-fixedpage+xml"))
                {
                    using (var reader = XmlReader.Create(page.GetStream()))
                    {
                        // Найдем Canvas element и определим его имя
                        while (reader.Read())
                        {
                            // End tags also report the name Canvas but carry no attributes, so the
                            // attribute loop finds nothing for them.
                            if (!reader.Name.Equals("Canvas"))
                                continue;

                            while (reader.MoveToNextAttribute())
                            {
                                if (reader.Name.Equals("Name") && reader.Value == name)
                                    return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Each item pairs a text block with its rotation angle in degrees; an empty list yields
        /// null rather than an empty result.
        /// </summary>
        internal static List<Tuple<string, Uri, Stream>> GenerateGlyphsFromTextBlocks(List<Tuple<TextBlock, double>> textBlocks, double pageWidth, double pageHeight)
        {
            if (textBlocks.Count == 0)
                return null;

            var result = new List<Tuple<string, Uri, Stream>>();
            foreach (var textBlock in textBlocks)
            {
                result.Add(GenerateGlyphsFromTextBlock(textBlock.Item1, pageWidth, pageHeight, textBlock.Item2));
            }

            return result;
        }

        /// <summary>
        /// Only direct TextBlock children of the configuration root are read, matched by
        /// unqualified name. Blocks that fail to load as XAML are skipped silently. Null is
        /// returned when the configuration does not parse or no block survives.
        /// </summary>
        public List<Tuple<string, Uri, Stream>> GenerateGlyphsFromTextBlocks(string textLabelsConfiguration, double pageWidth, double pageHeight)
        {
            var parseXml = TryParseXml(textLabelsConfiguration);
            if (parseXml == null)
                return null;

            var textBlocks = new List<Tuple<TextBlock, double>>();
            foreach (var textBlock in parseXml.Elements("TextBlock"))
            {
                // Angle is not a TextBlock property, so it is removed before loading; left in
                // place, XamlReader would fail and the block would be dropped. A missing Angle
                // means 0 degrees.
                var angleAttribute = textBlock.Attribute("Angle");
                var angle = "0";
                if (angleAttribute != null)
                {
                    angle = angleAttribute.Value;
                    angleAttribute.Remove();
                }

                // Positions are converted before the XAML is loaded, so the loaded TextBlock
                // already carries the converted values.
                CanvasConvertToDpiPoints(textBlock);
                var parsedTextBlock = ParseTextNoteTextBlock(textBlock.ToString()) as TextBlock;

                if (parsedTextBlock != null)
                    textBlocks.Add(new Tuple<TextBlock, double>(parsedTextBlock, Convert.ToDouble(angle, CultureInfo.InvariantCulture)));
            }

            return textBlocks.Count == 0 ? null : GenerateGlyphsFromTextBlocks(textBlocks, pageWidth, pageHeight);
        }

        /// <summary>
        /// Only the four Canvas attached-position attributes are converted; sizes such as Width or
        /// FontSize pass through as written. The element is modified in place.
        /// </summary>
        private void CanvasConvertToDpiPoints(XElement textBlock)
        {
            var canvasAttrNames = new List<string>
            {
                "Canvas.Top",
                "Canvas.Left",
                "Canvas.Right",
                "Canvas.Bottom",
            };

            // сделаем pt из mm
            foreach (var canvasAttrName in canvasAttrNames)
            {
                var canvasAttr = textBlock.Attribute(canvasAttrName);
                if (canvasAttr != null)
                {
                    canvasAttr.Value = MillimetreConverter.ToDpiAsString(canvasAttr.Value);
                }
            }
        }

        /// <summary>
        /// Configures the parser so un-prefixed elements resolve to the WPF presentation namespace,
        /// so configuration XML can omit xmlns. Any parse or load error returns null, and the
        /// caller must cast the returned object.
        /// </summary>
        public static object ParseTextNoteTextBlock(string textBlock)
        {
            if (string.IsNullOrEmpty(textBlock))
                return null;

            //Create a ParserContext to load the Xaml with default namespaces and assembly.
            try
            {
                var xmlnsDictionary = new NameTable();
                var xmlNamespaceManager = new XmlNamespaceManager(xmlnsDictionary);
                xmlNamespaceManager.AddNamespace(string.Empty, "http://schemas.microsoft.com/winfx/2006/xaml/presentation");
                var parserContext = new XmlParserContext(null, xmlNamespaceManager, null, XmlSpace.None);

                var xreader = XmlReader.Create(new StringReader(textBlock), null, parserContext);
                return XamlReader.Load(xreader);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Creates the font part at the URI the label brought with it and copies the font into it.
        /// The passed stream is disposed here, so ownership moves to this method. CreatePart throws
        /// if the package already has a part with that URI.
        /// </summary>
        private static PackagePart AddFontResourceToPackage(Package resultPackage, Uri fontUri, Stream fontStream)
        {
            var part = resultPackage.CreatePart(PackUriHelper.CreatePartUri(fontUri), "application/vnd.ms-package.obfuscated-opentype");

            if (part == null)
                return null;

            using (Stream dest = part.GetStream())
            using (fontStream)
            {
                fontStream.CopyTo(dest);
            }

            return part;
        }

        /// <summary>
        /// Wraps all label fragments in one Canvas named textBlockCanvasName with an identity
        /// transform; this is the same Name attribute HasCanvasWithName looks for. Each fragment
        /// already carries its own positioned Canvas from GenerateGlyphsFromTextBlock. Returns an
        /// empty string for a null or empty list.
        /// </summary>
        private static string GetLabelsInCanvas(List<Tuple<string, Uri, Stream>> textLabels, string textBlockCanvasName)
        {
            if (textLabels == null || textLabels.Count == 0)
                return string.Empty;

            var canvasXml = new StringBuilder();

            canvasXml.AppendFormat(CultureInfo.InvariantCulture, "<Canvas Name=\"{0}\" RenderTransform=\"1, 0, 0, 1, 0, 0\">",
                textBlockCanvasName);

            foreach (var textLabel in textLabels)
            {
                canvasXml.Append(textLabel.Item1);
            }

            canvasXml.Append("</Canvas>");

            return canvasXml.ToString();
        }
        
        /// <summary>
        /// Reads the barcode's unscaled size from the Data attribute of its last Path element,
        /// whose fifth space-separated token holds width,height. The RenderTransform is recomputed
        /// only when the root's Name matches Constants.BAR_CODE_ATTRIBUTE_NAME; otherwise the
        /// markup is just re-serialized. Example: transform 2,0,0,2,10,20 and size 50,30 give 100
        /// by 60; on an 800 by 1000 page with Right and Bottom, the offsets become 800-100+10 = 710
        /// and 1000-60+20 = 960, and the rotation pivots at (760, 990).
        /// </summary>
        private static void AlignBarcodeOnPage(double pageWidth, double pageHeight, 
            ref Tuple<Tuple<string,Uri,Stream>, HorizontalAlignment, VerticalAlignment, double> barcode)
        {
            // Если данные по штрихкоду не заполнены, то ничего не делаем
            if ((barcode == null) || (barcode.Item1 == null))
                return;

            // Парсим штрихкод
            var parseXml = XElement.Parse(barcode.Item1.Item1);
            var barcodeTextElement = parseXml.Elements("Path").LastOrDefault();

            // Вытаскиваем размер штрихкода без учета преобразований
            double barcodeWidth = 0;
            double barcodeHeight = 0;
            
            if (barcodeTextElement != null)
            {
                var barcodeTextAttr = barcodeTextElement.Attribute("Data");
                var barcodeTextSizes = barcodeTextAttr.Value.Split(' ')[4];
                var barcodeTextSize = barcodeTextSizes.Split(',');
                barcodeWidth = Double.Parse(barcodeTextSize[0], CultureInfo.InvariantCulture);
                barcodeHeight = Double.Parse(barcodeTextSize[1], CultureInfo.InvariantCulture);
            }

            if (parseXml.Attribute("Name").Value.Equals(Constants.BAR_CODE_ATTRIBUTE_NAME))
            {
                // Создадим преобразования
                var renderTransformAttr = parseXml.Attribute("RenderTransform");
                var transformValues = renderTransformAttr.Value.Split(',');
                var renderMatrix = transformValues.Select(t => Double.Parse(t, CultureInfo.InvariantCulture)).ToArray();

                // Scale comes from M11 and M22 only, so the computed size ignores any skew already
                // in the transform.
                barcodeWidth *= renderMatrix[0];
                barcodeHeight *= renderMatrix[3];

                // Вычислим смещения до верхнего левого угла документа
                switch (barcode.Item2)
                {
                    case HorizontalAlignment.Center:
                        {
                            renderMatrix[4] = pageWidth / 2 - barcodeWidth / 2 + renderMatrix[4];
                            break;
                        }

                    case HorizontalAlignment.Right:
                        {
                            renderMatrix[4] = pageWidth - barcodeWidth + renderMatrix[4];
                            break;
                        }

                    case HorizontalAlignment.Left:
                    case HorizontalAlignment.Stretch:
                        {
                            break;
                        }

                    default:
                        throw new ArgumentOutOfRangeException();
                }

                switch (barcode.Item3)
                {
                    case VerticalAlignment.Center:
                        {
                            renderMatrix[5] = pageHeight / 2 - barcodeHeight / 2 + renderMatrix[5];
                            break;
                        }

                    case VerticalAlignment.Bottom:
                        {
                            renderMatrix[5] = pageHeight - barcodeHeight + renderMatrix[5];
                            break;
                        }

                    case VerticalAlignment.Top:
                    case VerticalAlignment.Stretch:
                        {
                            break;
                        }

                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // Применим преобразование
                var barcodeMatrix = new Matrix(renderMatrix[0], renderMatrix[1], renderMatrix[2], renderMatrix[3], 
                    renderMatrix[4], renderMatrix[5]);

                // Item4 is the rotation angle in degrees, applied about the barcode's centre after
                // alignment.
                barcodeMatrix.RotateAt(barcode.Item4, renderMatrix[4] + barcodeWidth / 2, renderMatrix[5] + barcodeHeight / 2);

                renderTransformAttr.SetValue(String.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4},{5}",
                    barcodeMatrix.M11, barcodeMatrix.M12, barcodeMatrix.M21, barcodeMatrix.M22, barcodeMatrix.OffsetX,
                    barcodeMatrix.OffsetY));
            }

            // Item1 is rebuilt with the re-serialized markup, keeping the font URI and stream; the
            // caller's tuple is replaced through ref.
            barcode = new Tuple<Tuple<string, Uri, Stream>, HorizontalAlignment, VerticalAlignment, double>(
                new Tuple<string, Uri, Stream>(parseXml.ToString(), barcode.Item1.Item2, barcode.Item1.Item3),
                barcode.Item2, barcode.Item3, barcode.Item4);
        }

        /// <summary>
        /// Lays out the given text blocks on a Canvas sized like the blank template page and writes
        /// it through XpsDocumentWriter into a new in-memory package. The returned package stays
        /// registered in PackageStore under packageUri, so the caller must remove it; only the
        /// template's temporary registration is removed here.
        /// </summary>
        private static Package WriteToEmptyXpsPackage(Uri packageUri, IEnumerable<TextBlock> textBlocks)
        {
            using (var xpsPackage = Package.Open(GetEmptyXps(), FileMode.Open, FileAccess.ReadWrite))
            {
                var packageName = IoUtils.GetRandomPackageUri();
                // XpsDocument and PageContent resolve parts through pack URIs, which requires the
                // package to be registered in PackageStore.
                PackageStore.AddPackage(packageName, xpsPackage);

                try
                {
                    using (var sourceXps = new XpsDocument(xpsPackage, CompressionOption.Normal, packageName.AbsoluteUri))
                    {
                        var sourceSequenceReader = sourceXps.FixedDocumentSequenceReader;
                        var resultPackage = Package.Open(new MemoryStream(), FileMode.Create, FileAccess.ReadWrite);
                        PackageStore.AddPackage(packageUri, resultPackage);
                        using (var resultXps = new XpsDocument(resultPackage, CompressionOption.Normal, packageUri.AbsoluteUri))
                        {
                            var resultXpsWriter = XpsDocument.CreateXpsDocumentWriter(resultXps);
                            var sourceDocumentReader = sourceSequenceReader.FixedDocuments.FirstOrDefault();
                            var sourcePageReader = sourceDocumentReader.FixedPages.FirstOrDefault();
                            var pageContent = new PageContent();
                            ((IUriContext)pageContent).BaseUri = PackUriHelper.Create(sourceXps.Uri, sourceDocumentReader.Uri);
                            pageContent.Source = PackUriHelper.GetRelativeUri(sourceDocumentReader.Uri, sourcePageReader.Uri);
                            var fixedPage = pageContent.GetPageRoot(false);
                            var size = new Size(fixedPage.Width, fixedPage.Height);

                            fixedPage.Measure(size);
                            fixedPage.Arrange(new Rect(new System.Windows.Point(), size));
                            fixedPage.UpdateLayout();

                            var canvas = new Canvas();
                            foreach (var textBlock in textBlocks)
                            {
                                // Blocks are measured and then arranged with the canvas, which
                                // fills the ActualWidth and ActualHeight that AlignTextBlockOnPage
                                // later reads.
                                canvas.Children.Add(textBlock);
                                textBlock.Measure(size);
                            }

                            canvas.Measure(size);
                            canvas.Arrange(new Rect(new System.Windows.Point(), size));
                            canvas.UpdateLayout();

                            resultXpsWriter.Write(canvas);

                            // A WPF element can have only one parent, so the blocks are detached
                            // here to leave them free for other use.
                            canvas.Children.Clear();

                            return resultPackage;
                        }
                    }
                }
                finally
                {
                    PackageStore.RemovePackage(packageName);
                }
            }
        }

        /// <summary>
        /// Builds an in-memory XPS package with one empty FixedPage of fixed Width and Height, used
        /// as the layout template. The writers are committed from the page up to the sequence. The
        /// stream is rewound for the Package.Open that follows.
        /// </summary>
        private static MemoryStream GetEmptyXps()
        {
            const string FIXED_PAGE_FORMAT = "<FixedPage xmlns=\"{0}\" xmlns:x=\"{1}\" xml:lang=\"und\" Width=\"793.76\" Height=\"1122.56\">\r\n" +
                              "                              <FixedPage.Resources>    \r\n" +
                              "                              </FixedPage.Resources> \r\n" +
                              "                            </FixedPage>";

            var xpsStream = new MemoryStream();
            var packageName = IoUtils.GetRandomPackageUri();

            // Write a self-defined xps file(a xps document with one page) using the xpsdocumentwriter
            try
            {
                using (var package = Package.Open(xpsStream, FileMode.Create, FileAccess.ReadWrite))
                {
                    // Registered only while the XpsDocument is in use; the finally block removes
                    // it even if writing fails.
                    PackageStore.AddPackage(packageName, package);
                    using (var xdoc = new XpsDocument(package, CompressionOption.Normal, packageName.AbsoluteUri))
                    {
                        var fdSequenceWriter = xdoc.AddFixedDocumentSequence();
                        var fdWriter = fdSequenceWriter.AddFixedDocument();
                        var fpWriter = fdWriter.AddFixedPage();

                        fpWriter.XmlWriter.WriteRaw(string.Format(new CultureInfo("en-US"), FIXED_PAGE_FORMAT, "http://schemas.microsoft.com/xps/2005/06", "http://schemas.microsoft.com/xps/2005/06/resourcedictionary-key"));

                        fpWriter.Commit();
                        fdWriter.Commit();
                        fdSequenceWriter.Commit();
                    }
                }
            }
            finally
            {
                PackageStore.RemovePackage(packageName);
            }

            xpsStream.Position = 0;
            
            return xpsStream;
        }
    }
}
