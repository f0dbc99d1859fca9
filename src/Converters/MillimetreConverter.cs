using System.Globalization;

// ReSharper disable once CheckNamespace
namespace Welletec.Pilot.XpsRender.Converters
{
    public static class MillimetreConverter
    {
        private const double MILLIMETRES_PER_INCH = 25.4;

        private const double DPI = 96;

        /// <summary>
        /// Millimetres as an invariant-culture number become device-independent pixels, so
        /// "25.4" gives "96".
        /// </summary>
        public static string ToDpiAsString(string millimetres)
        {
            var value = double.Parse(millimetres, CultureInfo.InvariantCulture);
            return (value / MILLIMETRES_PER_INCH * DPI).ToString(CultureInfo.InvariantCulture);
        }
    }
}
