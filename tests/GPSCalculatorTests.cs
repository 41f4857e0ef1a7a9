/*
 * Checks GPSCalculator's coordinate parsing and printing. Text in each of three entry formats is
 * parsed into a GPSLocation, compared as decimal degrees, and printed back in the format that was
 * detected. South and west give negative degrees, and out-of-range input sets an error message.
 * Rounding in the printed seconds or minutes must carry into the next unit.
 */
using GPSCalculator;
using Xunit;

namespace Tests
{
    public class GPSCalculatorTests
    {
        [Theory]
        [InlineData("N 48° 51' 30.24\"", "E 2° 17' 40.2\"", GPSLocation.EntryType.DDDMMSS, "N 48° 51' 30.24\"", "E 2° 17' 40.2\"")]
        [InlineData("N 48 51,504", "E 2° 17.67'", GPSLocation.EntryType.DDDMMMMMM, "N 48° 51.5040'", "E 2° 17.6700'")]
        [InlineData("48.8584", "2,2945°", GPSLocation.EntryType.DDDDDDD, "48.8584°", "2.2945°")]
        public void ParsesEachFormatAndPrintsItBack(string lat, string lon, GPSLocation.EntryType type, string latText, string lonText)
        {
            // Each row gives the same point in one format, with varied separators (a space or a
            // degree sign, a comma as the decimal mark), and every row must land on 48.8584 and
            // 2.2945 within 1e-9.
            var location = new GPSLocation(lat, lon);

            Assert.True(location.isValid);
            Assert.Equal(48.8584, location.Latitude.Degrees, 1e-9);
            Assert.Equal(2.2945, location.Longitude.Degrees, 1e-9);
            Assert.Equal(type, location.Latitude.Type);
            Assert.Equal(type, location.Longitude.Type);
            // Printing normalises the text, so "51,504" comes back as "51.5040'", with four
            // decimals of minutes.
            Assert.Equal(latText, location.Latitude.ToString());
            Assert.Equal(lonText, location.Longitude.ToString());
        }

        [Fact]
        public void SouthWestAreNegativeAndOutOfRangeIsInvalid()
        {
            var location = new GPSLocation("s 33 52 4", "W 151 12.5");
            // Lower-case "s" still counts as south. 33 52 4 reads as 33 + 52/60 + 4/3600 degrees,
            // negated. Two numbers after W read as degrees and decimal minutes.
            Assert.Equal(-(33 + 52 / 60.0 + 4 / 3600.0), location.Latitude.Degrees, 1e-9);
            Assert.Equal(-(151 + 12.5 / 60), location.Longitude.Degrees, 1e-9);
            Assert.Equal("S 33° 52' 04\"", location.Latitude.ToString());
            Assert.Equal("W 151° 12.5000'", location.Longitude.ToString());
            Assert.Equal(-33.5, new Latitude("-33.5").Degrees);

            // 90° 30' is past 90 and 180° 0.5' is past 180, so each gets its own message; when
            // both are bad, the next line expects the combined one.
            Assert.Equal("Invalid latitude.", new GPSLocation("N 90 30 0", "E 10 0").Error);
            Assert.Equal("Invalid longitude.", new GPSLocation("0", "W 180 0.5").Error);
            Assert.Equal("Invalid coordinates.", new GPSLocation("91", "181").Error);
            Assert.False(new Latitude("").isValid);
        }

        [Theory]
        [InlineData(33.3, GPSLocation.EntryType.DDDMMSS, "N 33° 18' 00\"")]
        [InlineData(-10.99999999, GPSLocation.EntryType.DDDMMSS, "S 11° 00' 00\"")]
        [InlineData(10.99999999, GPSLocation.EntryType.DDDMMMMMM, "N 11° 00.0000'")]
        public void RoundedSecondsAndMinutesCarry(double degrees, GPSLocation.EntryType type, string text)
        {
            // 33.3° is exactly 33° 18'. With -10.99999999° the seconds round up to 60, which must
            // carry into S 11° 00' 00" instead of printing 60. The minutes form carries the same
            // way.
            Assert.Equal(text, new Latitude(degrees, type).ToString());
        }
    }
}
