/*
 * Attribute names shared by the barcode code; BAR_CODE_ATTRIBUTE_NAME names the generated Canvas.
 */
namespace Welletec.Pilot.Barcode
{
    public class Constants
    {
        public const string TEXT_LABEL_ATTRIBUTE_NAME = "text_label";

        public const string BAR_CODE_ATTRIBUTE_NAME = "barcode";
    }
}
