/*
 * Maps a barcode configuration element's attributes onto a Barcode object, using a default for
 * each missing attribute. OffsetX, OffsetY and Height go through WPF's LengthConverter and are
 * stored as invariant-culture strings. Scale is copied as raw text. The booleans and Angle are
 * parsed strictly and throw on bad text, while the alignments fall back quietly. Each attribute is
 * read independently, so their order in the element does not matter.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Xml.Linq;

namespace Welletec.Pilot.Barcode
{
    public static class XElementExtensions
    {
        public static Barcode ToBarCode(this XElement barCodeConfiguration)
        {
            var lengthConverter = new LengthConverter();

            const string OFFSET_X_ATTR_NAME = "OffsetX";
            const string OFFSET_Y_ATTR_NAME = "OffsetY";
            const string HEIGHT_ATTR_NAME = "Height";
            const string SHOW_TEXT_ATTR_NAME = "ShowText";
            const string TEXT_ONLY_ATTR_NAME = "TextOnly";
            const string SCALE_ATTR_NAME = "Scale";
            const string HORIZONTAL_ALIGNMENT_ATTR_NAME = "HorizontalAlignment";
            const string VERTICAL_ALIGNMENT_ATTR_NAME = "VerticalAlignment";
            const string ANGLE_ATTR_NAME = "Angle";

            XAttribute attr = barCodeConfiguration.Attribute(OFFSET_X_ATTR_NAME);
            string offsetX = "0";
            if (attr != null)
            {
                // LengthConverter accepts unit suffixes such as px, in, cm and pt and returns
                // device-independent pixels (1/96 inch), e.g. "1in" becomes "96"; unparseable text
                // throws.
                var prop = lengthConverter.ConvertFromInvariantString(attr.Value);
                offsetX = prop == null
                           ? offsetX
                           : ((double)prop).ToString(CultureInfo.InvariantCulture);
            }

            attr = barCodeConfiguration.Attribute(OFFSET_Y_ATTR_NAME);
            string offsetY = "0";
            if (attr != null)
            {
                var prop = lengthConverter.ConvertFromInvariantString(attr.Value);
                offsetY = prop == null
                           ? offsetY
                           : ((double)prop).ToString(CultureInfo.InvariantCulture);
            }

            attr = barCodeConfiguration.Attribute(HEIGHT_ATTR_NAME);
            // Height defaults to "37.8" and gets the same unit conversion as the offsets.
            string barCodeHeight = "37.8";
            if (attr != null)
            {
                var prop = lengthConverter.ConvertFromInvariantString(attr.Value);
                barCodeHeight = prop == null
                           ? barCodeHeight
                           : ((double)prop).ToString(CultureInfo.InvariantCulture);
            }

            attr = barCodeConfiguration.Attribute(SCALE_ATTR_NAME);
            // Scale bypasses LengthConverter, so the raw attribute text is kept without units or
            // validation; "0.8" is used when the attribute is absent.
            string scale = attr == null
                           ? "0.8"
                           : attr.Value;

            attr = barCodeConfiguration.Attribute(TEXT_ONLY_ATTR_NAME);
            // bool.Parse accepts only "true" or "false" (case-insensitive, surrounding whitespace
            // allowed) and throws FormatException otherwise.
            bool textOnly = attr != null
                           ? bool.Parse(attr.Value)
                           : false;

            attr = barCodeConfiguration.Attribute(SHOW_TEXT_ATTR_NAME);
            // ShowText defaults to true, and TextOnly forces it true whatever ShowText says, so a
            // text-only barcode always carries text.
            bool showText = (attr != null
                           ? bool.Parse(attr.Value)
                           : true) || textOnly;

            attr = barCodeConfiguration.Attribute(HORIZONTAL_ALIGNMENT_ATTR_NAME);
            var halign = HorizontalAlignment.Left;
            if (attr != null)
            {
                // Matching ignores case. On an unrecognised value TryParse sets halign to its
                // default, Left, so a bad value behaves like a missing one.
                Enum.TryParse(attr.Value, true, out halign);
            }

            attr = barCodeConfiguration.Attribute(VERTICAL_ALIGNMENT_ATTR_NAME);
            var valign = VerticalAlignment.Top;
            if (attr != null)
            {
                // Same fallback: an invalid value gives Top, which is also the default.
                Enum.TryParse(attr.Value, true, out valign);
            }

            attr = barCodeConfiguration.Attribute(ANGLE_ATTR_NAME);
            double angle = 0;
            if (attr != null)
            {
                // Angle is parsed as a plain invariant-culture number with no unit conversion;
                // non-numeric text throws.
                angle = double.Parse(attr.Value, CultureInfo.InvariantCulture);
            }

            return new Barcode
                              {
                                  Angle = angle,
                                  VerticalAlignment = valign,
                                  HorizontalAlignment = halign,
                                  ShowText = showText,
                                  TextOnly = textOnly,
                                  Scale = scale,
                                  Height = barCodeHeight,
                                  OffsetX = offsetX,
                                  OffsetY = offsetY
                              };
        }
    }
}
