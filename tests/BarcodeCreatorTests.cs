/*
 * Checks that encoding "ABC" gives a single row of modules, read as 1 for set and 0 for clear,
 * that starts with a quiet zone and Start B and ends with the stop pattern and a quiet zone.
 */
using System.Linq;
using Xunit;

namespace Welletec.Pilot.Barcode.Tests
{
    public class BarcodeCreatorTests
    {
        [Fact]
        public void Encode_GivesOneRowOfCode128ModulesBetweenQuietZones()
        {
            var matrix = BarcodeCreator.Encode("ABC");
            var row = string.Concat(Enumerable.Range(0, matrix.Width).Select(x => matrix[x, 0] ? "1" : "0"));

            const string QUIET_ZONE = "0000000000";
            const string START_B = "11010010000";
            const string STOP = "1100011101011";
            // Start B, three characters and a check character, then the stop pattern.
            Assert.Equal(1, matrix.Height);
            // For "ABC" the width is 2·10 + 5·11 + 13 = 88 modules.
            Assert.Equal(2 * QUIET_ZONE.Length + 5 * START_B.Length + STOP.Length, matrix.Width);
            Assert.StartsWith(QUIET_ZONE + START_B, row);
            Assert.EndsWith(STOP + QUIET_ZONE, row);
        }
    }
}
