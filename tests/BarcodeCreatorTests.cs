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

            const string quietZone = "0000000000";
            const string startB = "11010010000";
            const string stop = "1100011101011";
            // Start B, three characters and a check character, then the stop pattern.
            Assert.Equal(1, matrix.Height);
            Assert.Equal(2 * quietZone.Length + 5 * startB.Length + stop.Length, matrix.Width);
            Assert.StartsWith(quietZone + startB, row);
            Assert.EndsWith(stop + quietZone, row);
        }
    }
}
