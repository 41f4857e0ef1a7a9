/*
 * Parses and prints latitude and longitude in three text layouts: signed decimal degrees, degrees
 * with decimal minutes, and degrees-minutes-seconds. Coordinate holds the shared state (signed
 * degrees, the layout the value came in, a validity flag) along with the parsing and formatting
 * logic. Latitude and Longitude supply the per-axis regexes, direction letters, degree format and
 * maximum magnitude through abstract members. The string constructor tries the decimal, seconds
 * and minutes patterns in that order and commits to the first that matches, while the double
 * constructor takes the value as given. GPSLocation pairs one Latitude with one Longitude,
 * combines their validity and prints both side by side.
 */
using System;
using System.Text.RegularExpressions;
using System.Globalization;

namespace GPSCalculator
{
    #region Coordinate Classes
    public abstract class Coordinate
    {
        /// <summary>
        /// Layout the value was read in and the layout ToString() uses; it keeps this DDDMMSS
        /// default when the string constructor matches no pattern or when the decimal text fails to
        /// parse.
        /// </summary>
        internal GPSLocation.EntryType m_entryType = GPSLocation.EntryType.DDDMMSS;
        /// <summary>
        /// False until a constructor accepts the value; read by isValid and, through GPSLocation,
        /// by Error.
        /// </summary>
        internal bool m_isValid = false;
        /// <summary>
        /// Signed degrees: positive means N or E and negative means S or W, as both convert and the
        /// string constructor treat the sign.
        /// </summary>
        internal double m_degrees = 0.0;

        /// <summary>
        /// Splits the degrees group captured by the DDDMMSS and DDDMMMMMM patterns, such as "S 33"
        /// or "0", into an optional direction letter and the whole-degree digits; with no letter
        /// the direction group is empty.
        /// </summary>
        internal static Regex ParseDegrees = new Regex(
            @"^(?<direction>N|S|W|E|)\ *(?<degrees>[0-9]+)\ *$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Per-axis patterns read by group name: each has a degrees group, the two sexagesimal ones
        /// add minutes, and DDDMMSS also adds seconds.
        /// </summary>
        internal abstract Regex DDDDDDD { get; }

        internal abstract Regex DDDMMSS { get; }

        internal abstract Regex DDDMMMMMM { get; }

        /// <summary>
        /// Direction letters printed by convert; MinusDirection is also compared case-insensitively
        /// in the string constructor to decide the sign.
        /// </summary>
        internal abstract string MinusDirection { get; }
        internal abstract string PlusDirection { get; }

        /// <summary>
        /// Numeric format for the whole-degree part in convert; the decimal layout appends ".0000"
        /// to it.
        /// </summary>
        internal abstract string DegreeFormat { get; }

        public GPSLocation.EntryType Type
        {
            get
            {
                return m_entryType;
            }
        }

        public bool isValid
        {
            get
            {
                return m_isValid;
            }
        }

        /// <summary>
        /// Largest magnitude the string constructor accepts for the sexagesimal layouts, where
        /// minutes and seconds can push a regex-bounded degree value past the limit.
        /// </summary>
        internal abstract double Max { get; }

        public double Degrees
        {
            get
            {
                return m_degrees;
            }
        }

        /// <summary>
        /// Prints in the layout the value was entered or constructed with.
        /// </summary>
        public override string ToString()
        {
            return convert(m_degrees, m_entryType);
        }

        public string ToString(GPSLocation.EntryType entryType)
        {
            return convert(m_degrees, entryType);
        }

        /// <summary>
        /// Builds text from signed degrees; the direction prefix s comes from the sign, and zero
        /// gets no prefix.
        /// </summary>
        private string convert(double value, GPSLocation.EntryType format)
        {
            string s = "";
            if (value > 0)
            {
                s = string.Format(CultureInfo.InvariantCulture, "{0} ", PlusDirection);
            }
            else if (value < 0)
            {
                s = string.Format(CultureInfo.InvariantCulture, "{0} ", MinusDirection);
            }

            string output = "";

            switch (format)
            {
                // The decimal layout ignores the prefix and keeps the sign in the number, so
                // latitude -12.5 prints "-12.5000°" and longitude 7.25 prints "7.2500°".
                case GPSLocation.EntryType.DDDDDDD:
                    output = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}°",
                        value.ToString(DegreeFormat + ".0000", CultureInfo.InvariantCulture));
                    break;
                // For example, 12.5 becomes "N 12° 30.0000'". The direction comes from the sign,
                // and the magnitude is used. The total minutes are rounded to the 4 printed
                // decimals before the split, so 10.99999999 prints 11° 00.0000', not 10° 60.0000'.
                case GPSLocation.EntryType.DDDMMMMMM:
                    {
                        value = Math.Round(Math.Abs(value) * 60, 4, MidpointRounding.AwayFromZero);
                        double intpart = Math.Floor(value / 60);
                        double minutes = value % 60;

                        // DegreeFormat sets the digits of the whole degrees, while minutes always
                        // get two integer digits and four decimals, so 5.05 minutes prints
                        // "05.0500'".
                        output = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}{1}° {2}'",
                            s,
                            intpart.ToString((DegreeFormat == null) ? "" : DegreeFormat, System.Globalization.CultureInfo.InvariantCulture),
                            minutes.ToString("00.0000", System.Globalization.CultureInfo.InvariantCulture)
                            );
                        break;
                    }
                // For example, 12.5125 is 45045 seconds: 12 degrees, 30 minutes and 45 seconds,
                // printed as "12° 30' 45\"". The total seconds are rounded to the 4 printed decimals
                // before the split, so a remainder such as 59.99999" carries into the minutes: 33.3
                // prints 33° 18' 00", not 17' 60".
                case GPSLocation.EntryType.DDDMMSS:
                    {
                        value = Math.Round(Math.Abs(value) * 3600, 4, MidpointRounding.AwayFromZero);
                        double intpart = Math.Floor(value / 3600);
                        double minutes = Math.Floor(value / 60) % 60;
                        double seconds = value % 60;

                        output = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}{1}° {2}' {3}\"",
                            s,
                            intpart.ToString((DegreeFormat == null) ? "" : DegreeFormat, System.Globalization.CultureInfo.InvariantCulture),
                            minutes.ToString("00", System.Globalization.CultureInfo.InvariantCulture),
                            seconds.ToString("00.####", System.Globalization.CultureInfo.InvariantCulture)
                            );

                        break;
                    }
            }

            return output;
        }

        /// <summary>
        /// Accepts any value and marks it valid; unlike the string constructor, it does not compare
        /// the value with Max.
        /// </summary>
        public Coordinate(double value, GPSLocation.EntryType entryType)
        {
            m_entryType = entryType;
            m_degrees = value;

            m_isValid = true;
        }

        /// <summary>
        /// Reads a number that may use spaces as group separators and a dot or a comma as the
        /// decimal mark: spaces are removed, commas become dots, and if several dots remain only
        /// the last is kept as the decimal point. input must not be null, because Trim runs before
        /// the try.
        /// </summary>
        public static bool DoubleTryParse(string input, out double degrees)
        {
            bool salida = false;

            // The output stays 0.0 whenever parsing fails, and callers that accept an empty group
            // rely on this to read it as zero.
            degrees = 0.0;
            // "1 234,567 8"
            string trimmedString = input.Trim().Replace(" ", "").Replace(",", ".");
            // "1 234,567 8" reaches here as "1234.5678" with a single dot. "1.234,5" becomes
            // "1.234.5", splits into three parts and is rejoined as "1234.5".
            string[] dotSplittedValue = trimmedString.Split(new char[] { '.' });
            if (dotSplittedValue.Length > 1)
            {
                trimmedString = string.Empty;
                for (int ctr = 0; ctr < dotSplittedValue.Length - 1; ctr++)
                {
                    trimmedString = trimmedString + dotSplittedValue[ctr];
                }
                trimmedString = string.Format(CultureInfo.InvariantCulture,
                    "{0}.{1}", trimmedString, dotSplittedValue[dotSplittedValue.Length - 1]);
            }
            // Any parse failure, including empty or non-numeric text, is caught and reported as
            // false.
            try
            {
                degrees = Double.Parse(trimmedString, CultureInfo.InvariantCulture);
                salida = true;
            }
            catch (Exception)
            {
            }

            return salida;
        }

        /// <summary>
        /// Tries the decimal pattern, then DDDMMSS, then DDDMMMMMM, and uses only the first that
        /// matches. If that match does not parse or exceeds Max, the later patterns are not tried
        /// and the coordinate stays invalid.
        /// </summary>
        public Coordinate(string value)
        {
            // Null, empty or blank text gives an invalid coordinate at 0 degrees.
            if (string.IsNullOrWhiteSpace(value))
            {
                m_degrees = 0.0;
                m_isValid = false;
                return;
            }

            // The decimal pattern carries its own sign and range limits, so this branch has no Max
            // check.
            Match m = DDDDDDD.Match(value);

            if (m.Success)
            {
                double degrees = 0.0;

                // An empty degrees group, as for the input "°" alone, counts as 0.
                if (DoubleTryParse(m.Groups["degrees"].Value, out degrees) ||
                     string.Equals(m.Groups["degrees"].Value, string.Empty))
                {
                    m_degrees = degrees;
                    m_entryType = GPSLocation.EntryType.DDDDDDD;
                    m_isValid = true;
                    return;
                }
            }
            else
            {
                m = DDDMMSS.Match(value);

                if (m.Success)
                {
                    // The minutes and seconds groups hold bare numbers, but the degrees group
                    // still carries the direction letter, so it is split again here.
                    Match m2 = ParseDegrees.Match(m.Groups["degrees"].Value);

                    double degrees = 0.0, minutes = 0.0, seconds = 0.0;

                    if (m2.Success &&
                        (DoubleTryParse(m2.Groups["degrees"].Value, out degrees) ||
                         string.Equals(m2.Groups["degrees"].Value, string.Empty)) &&
                        (DoubleTryParse(m.Groups["minutes"].Value, out minutes) ||
                        string.Equals(m.Groups["minutes"].Value, string.Empty)) &&
                        (DoubleTryParse(m.Groups["seconds"].Value, out seconds) ||
                        string.Equals(m.Groups["seconds"].Value, string.Empty)))
                    {
                        // For "N 40 30 36": 40 + 30/60 + 36/3600 = 40.51 degrees.
                        m_degrees = degrees + (minutes / 60) + (seconds / 3600);
                        // Only the direction letter sets the sign, so "S 33 18 00" gives -33.3,
                        // while N, E or no letter leaves the value positive.
                        if (string.Equals(m2.Groups["direction"].Value, MinusDirection, StringComparison.OrdinalIgnoreCase))
                        {
                            m_degrees = 0 - m_degrees;  // regex can't handle direction '-'
                        }
                        // The layout is recorded before the range check, so latitude "N 90 30 00"
                        // (90.5) keeps DDDMMSS but stays invalid.
                        m_entryType = GPSLocation.EntryType.DDDMMSS;
                        if (Math.Abs(m_degrees) <= Max)
                        {
                            m_isValid = true;
                        }
                    }
                } //end m success
                else
                {
                    m = DDDMMMMMM.Match(value);

                    if (m.Success)
                    {
                        // Same split and sign handling as the DDDMMSS branch, except that the
                        // minutes may carry decimals: longitude "W 122 30.5" gives -(122 +
                        // 30.5/60) ≈ -122.5083.
                        Match m2 = ParseDegrees.Match(m.Groups["degrees"].Value);

                        double degrees = 0.0, minutes = 0.0;

                        if (m2.Success)
                        {
                            if (DoubleTryParse(m2.Groups["degrees"].Value, out degrees) ||
                                 string.Equals(m2.Groups["degrees"].Value, string.Empty))
                            {
                                if (DoubleTryParse(m.Groups["minutes"].Value, out minutes) ||
                                  string.Equals(m.Groups["minutes"].Value, string.Empty))
                                {

                                    m_degrees = degrees + (minutes / 60);
                                    if (string.Equals(m2.Groups["direction"].Value, MinusDirection, StringComparison.OrdinalIgnoreCase))
                                    {
                                        m_degrees = -m_degrees; // regex can't handle minus '-' direction
                                    }
                                    m_entryType = GPSLocation.EntryType.DDDMMMMMM;
                                    if (Math.Abs(m_degrees) <= Max)
                                    {
                                        m_isValid = true;
                                    }
                                }
                            }
                        }
                    } //end m success
                }//end m2 no success
            } //end m1 no success
        } //end coordinate constructor
    }
    #endregion Coordinate Objects

    #region LatLonCoordinates
    #region Latitude
    /// <summary>
    /// Latitude axis: S is negative and N positive, the magnitude is at most 90, and whole degrees
    /// print with at least one digit.
    /// </summary>
    public class Latitude : Coordinate
    {
        internal override Regex DDDDDDD 
        {
            get 
            {
                return latDDDDDDD;
            }
        }
                     
        

        internal override Regex DDDMMSS
        {
            get
            {
                return latDDDMMSS;
            }
        }

        internal override Regex DDDMMMMMM
        {
            get
            {
                return latDDDMMMMMM;
            }
        }

        internal override string MinusDirection
        {
            get
            {
                return latMinusDirection;
            }
        }

        internal override string PlusDirection
        {
            get
            {
                return latPlusDirection;
            }
        }

        internal override string DegreeFormat
        {
            get
            {
                return latDegreeFormat;
            }
        }

        internal override double Max
        {
            get
            {
                return 90.0;
            }
        }

        public Latitude(double value, GPSLocation.EntryType entryType)
            : base(value, entryType)
        {

        }

        public Latitude(string value)
            : base(value)
        {

        }

        // double: 110.1000 
        private static Regex latDDDDDDD = new Regex(
            @"^(?<degrees>(-?([0-8]?[0-9])?((\.|,)\d*)?)|-?90((\.|,)[0]*)?|(\.|,)\d*)°?$",
            RegexOptions.IgnoreCase);

        // dddms 
        private static Regex latDDDMMSS = new Regex(
            @"^\ *(?<degrees>N\ *([0-8]?[0-9]|90)|S\ *([0-8]?[0-9]|90)|0|00)°?\ +(?<minutes>[0-5]?[0-9])'?\ +(?<seconds>(([0-5]?[0-9])((\.|,)\d*)?|60(\.|,)?))\""?\ *$",
            RegexOptions.IgnoreCase);

        // dddmmmmmm 
        private static Regex latDDDMMMMMM = new Regex(
            @"^\ *(?<degrees>N\ *([0-8]?[0-9]|90)|S\ *([0-8]?[0-9]|90)|0|00)°?\ +(?<minutes>(([0-5]?[0-9])((\.|,)\d*)?|60(\.|,)?))'?\ *$",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Compared with the parsed direction ignoring case, and printed by convert; "#0" prints 0
        /// as "0" and 45 as "45".
        /// </summary>
        private static string latMinusDirection = "S";
        private static string latPlusDirection = "N";
        private static string latDegreeFormat = "#0";
    }

    #endregion Latitude

    #region Longitude
    /// <summary>
    /// Longitude axis: W is negative and E positive, and the magnitude is at most 180.
    /// </summary>
    public class Longitude : Coordinate
    {
        internal override Regex DDDDDDD 
        {
            get 
            {
                return longDDDDDDD;
            }
        }     

        internal override Regex DDDMMSS
        {
            get
            {
                return longDDDMMSS;
            }
        }

        internal override Regex DDDMMMMMM
        {
            get
            {
                return longDDDMMMMMM;
            }
        }

        internal override string MinusDirection
        {
            get
            {
                return longMinusDirection;
            }
        }

        internal override string PlusDirection
        {
            get
            {
                return longPlusDirection;
            }
        }

        internal override string DegreeFormat
        {
            get
            {
                return longDegreeFormat;
            }
        }

        internal override double Max
        {
            get
            {
                return 180.0;
            }
        }

        public Longitude(double value, GPSLocation.EntryType entryType)
            : base(value, entryType)
        {

        }

        public Longitude(string value)
            : base(value)
        {

        }

        // double: 110.1000 
        private static Regex longDDDDDDD = new Regex(
            @"^(?<degrees>(-?([1]?[0-7][0-9]|[0-9]?[0-9])?((\.|,)\d*)?)|-?180((\.|,)[0]*)?)°?$",
            RegexOptions.IgnoreCase);

        // dddmmss 
        private static Regex longDDDMMSS = new Regex(
           @"^\ *(?<degrees>E\ *([1]?[0-7][0-9]|[0-9]?[0-9]|180)|W\ *([1]?[0-7][0-9]|[0-9]?[0-9]|180)|0|00)°?\ +(?<minutes>([0-5]?[0-9]|60))'?\ +(?<seconds>(([0-5]?[0-9])((\.|,)\d*)?|60(\.|,)?))\""?\ *$",
           RegexOptions.IgnoreCase);

        // dddmmmmmm 
        private static Regex longDDDMMMMMM = new Regex(
          @"^\ *(?<degrees>E\ *([1]?[0-7][0-9]|[0-9]?[0-9]|180)|W\ *([1]?[0-7][0-9]|[0-9]?[0-9]|180)|0|00)°?\ +(?<minutes>(([0-5]?[0-9])((\.|,)\d*)?|60(\.|,)?))'?\ *$",
          RegexOptions.IgnoreCase);

        /// <summary>
        /// Same roles as the latitude letters; "##0" still prints at least one digit, so 0 prints
        /// as "0" and 180 as "180".
        /// </summary>
        private static string longMinusDirection = "W";
        private static string longPlusDirection = "E";
        private static string longDegreeFormat = "##0";
    }

    #endregion Longitude

    #endregion LatLonCoordinates

    /// <summary>
    /// Holds one Latitude and one Longitude, both set only by a constructor.
    /// </summary>
    public class GPSLocation
    {
        private Longitude m_longitude;
        private Latitude m_latitude;

        /// <summary>
        /// Shared by both axes: DDDMMSS prints degrees, minutes and seconds, DDDMMMMMM prints
        /// degrees and decimal minutes, and DDDDDDD prints signed decimal degrees.
        /// </summary>
        public enum EntryType
        {
            DDDMMSS,
            DDDMMMMMM,
            DDDDDDD
        }

        public Longitude Longitude
        {
            get
            {
                return m_longitude;
            }
        }

        public Latitude Latitude
        {
            get
            {
                return m_latitude;
            }
        }

        /// <summary>
        /// True only when both axes are valid.
        /// </summary>
        public bool isValid
        {
            get
            {
                return (m_latitude.isValid && m_longitude.isValid);
            }
        }

        /// <summary>
        /// Names the failing axis, or both, and returns an empty string when the location is valid.
        /// </summary>
        public string Error
        {
            get
            {
                if (!isValid)
                {
                    if (!m_latitude.isValid && !m_longitude.isValid)
                    {
                        return "Invalid coordinates.";
                    }
                    else if (!m_latitude.isValid)
                    {
                        return "Invalid latitude.";
                    }
                    else
                    {
                        return "Invalid longitude.";
                    }
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Takes each value with its own layout; both axes are marked valid without any range
        /// check.
        /// </summary>
        public GPSLocation(
            double latitude, GPSLocation.EntryType latitudeType,
            double longitude, GPSLocation.EntryType longitudeType)
        {
            m_latitude = new Latitude(latitude, latitudeType);
            m_longitude = new Longitude(longitude, longitudeType);
        }

        /// <summary>
        /// Parses each axis on its own, so one can be valid and the other not; null or blank text
        /// yields an invalid axis rather than an exception.
        /// </summary>
        public GPSLocation(string latitude, string longitude)
        {
            m_latitude = new Latitude(latitude);
            m_longitude = new Longitude(longitude);
        }

        /// <summary>
        /// Prints each axis in its own layout followed by its raw degrees, e.g. [N 12° 30' 00"
        /// (12.5), W 7° 15' 00" (-7.25)] for two DDDMMSS values.
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "[{0} ({1}), {2} ({3})]",
                m_latitude.ToString(), m_latitude.Degrees,
                m_longitude.ToString(), m_longitude.Degrees);
        }

        /// <summary>
        /// Applies one layout to both axes; the raw degrees still follow in parentheses.
        /// </summary>
        public string ToString(GPSLocation.EntryType type)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "[{0} ({1}), {2} ({3})]",
                m_latitude.ToString(type), m_latitude.Degrees,
                m_longitude.ToString(type), m_longitude.Degrees);
        }
    }
}
