/*
 * Holds the placement and rendering settings for one barcode as plain fields: offsets, height and
 * scale kept as strings, two text flags, a rotation angle and page alignment.
 */
using System.Windows;

// ReSharper disable once CheckNamespace
namespace Welletec.Pilot.Barcode
{
    /// <summary>
    /// Убираем зависимость от Welletec.Pilot.Core.ComplexContentTuple
    /// </summary>
    public struct Barcode
    {
        public string OffsetX;
        public string OffsetY;
        public string Height;
        public string Scale;
        public bool ShowText;
        public bool TextOnly;
        public double Angle;
        public HorizontalAlignment HorizontalAlignment;
        public VerticalAlignment VerticalAlignment;
    }
}
