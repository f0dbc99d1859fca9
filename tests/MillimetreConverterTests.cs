/*
 * Runs the converter under a German culture, which uses a comma as the decimal separator, so
 * parsing that depended on culture would misread "25.4". The finally block restores the thread's
 * culture.
 */
using System.Globalization;
using System.Threading;
using Welletec.Pilot.XpsRender.Converters;
using Xunit;

namespace Welletec.Pilot.Barcode.Tests
{
    public class MillimetreConverterTests
    {
        [Fact]
        public void ToDpiAsString_ReadsAndWritesInvariantNumbersWhateverTheCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal("96", MillimetreConverter.ToDpiAsString("25.4"));
                // 10 mm ÷ 25.4 × 96 ≈ 37.795, which is compared to three decimal places.
                Assert.Equal(37.795, double.Parse(MillimetreConverter.ToDpiAsString("10"), CultureInfo.InvariantCulture), 3);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
