/*
 * Enumerations of the coded values that tags hold; each member's number is the value stored in the
 * file. ExifProperty.Create finds the enum for a tag by reflection under the name "ExifLibrary."
 * plus the tag's name, using the IFD0 twin for a thumbnail tag, so an enum is used only while its
 * name equals its tag's name. ExifEnumProperty writes the member's number back, and
 * ExifProperty.Text turns it into display text.
 */
using System.ComponentModel;

// Values of the Exif 2.3 / TIFF 6.0 tags that ExifInfo returns as enums. Member names read as
// text once split at their capitals (ImageMap's EnumUtils does so); [Description] where they don't.
namespace ExifLibrary
{
    /// <summary>
    /// A stored number with no member still becomes an enum value; Text then finds no field for it
    /// and shows the number itself.
    /// </summary>
    public enum Compression
    {
        Uncompressed = 1,
        CCITT1D = 2,
        T4 = 3,
        T6 = 4,
        LZW = 5,
        /// <summary>
        /// Without a description, splitting at capitals would give "Old JPEG"; the split only
        /// breaks after a lowercase letter, so runs of capitals stay whole.
        /// </summary>
        [Description("JPEG (old style)")]
        OldJPEG = 6,
        JPEG = 7,
        Deflate = 8,
        PackBits = 32773
    }

    public enum PhotometricInterpretation
    {
        WhiteIsZero = 0,
        BlackIsZero = 1,
        RGB = 2,
        Palette = 3,
        TransparencyMask = 4,
        CMYK = 5,
        /// <summary>
        /// Needed because the split would give "YCb Cr": a break falls between "b" and "C" but not
        /// after the leading "Y".
        /// </summary>
        [Description("YCbCr")]
        YCbCr = 6,
        CIELab = 8
    }

    // Where the 0th row and 0th column lie: TopLeft is upright, RightTop needs a 90° turn clockwise.
    public enum Orientation
    {
        TopLeft = 1,
        TopRight = 2,
        BottomRight = 3,
        BottomLeft = 4,
        /// <summary>
        /// Values 5 to 8 put rows where columns belong, so an upright display swaps the stored
        /// width and height.
        /// </summary>
        LeftTop = 5,
        RightTop = 6,
        RightBottom = 7,
        LeftBottom = 8
    }

    public enum PlanarConfiguration
    {
        Chunky = 1,
        Planar = 2
    }

    public enum YCbCrPositioning
    {
        Centered = 1,
        CoSited = 2
    }

    public enum ResolutionUnit
    {
        NoUnit = 1,
        Inches = 2,
        Centimeters = 3
    }

    /// <summary>
    /// FileSource and SceneType are one Undefined byte: Create reads d[0], and the two-argument
    /// ExifEnumProperty constructor picks Undefined for them.
    /// </summary>
    public enum FileSource
    {
        Others = 0,
        TransparentScanner = 1,
        ReflexScanner = 2,
        DigitalStillCamera = 3
    }

    public enum ColorSpace
    {
        [Description("sRGB")]
        SRGB = 1,
        /// <summary>
        /// 0xFFFF is the largest Short, the type the two-argument ExifEnumProperty constructor
        /// writes ColorSpace in.
        /// </summary>
        Uncalibrated = 0xFFFF
    }

    public enum ExposureProgram
    {
        NotDefined = 0,
        Manual = 1,
        Normal = 2,
        AperturePriority = 3,
        ShutterPriority = 4,
        Creative = 5,
        Action = 6,
        Portrait = 7,
        Landscape = 8
    }

    public enum ExposureMode
    {
        Auto = 0,
        Manual = 1,
        AutoBracket = 2
    }

    // Bit 0 fired, bits 1-2 return light, bits 3-4 mode, bit 5 no flash function, bit 6 red-eye.
    public enum Flash
    {
        NoFlash = 0x00,
        Fired = 0x01,
        FiredReturnNotDetected = 0x05,
        FiredReturnDetected = 0x07,
        FiredCompulsory = 0x09,
        FiredCompulsoryReturnNotDetected = 0x0D,
        FiredCompulsoryReturnDetected = 0x0F,
        NotFiredCompulsory = 0x10,
        NotFiredAuto = 0x18,
        /// <summary>
        /// Mode bits 3-4 set to 3 (0x18) mean auto, so 0x19 is auto plus fired; each RedEye member
        /// adds 0x40 to its plain counterpart, e.g. 0x5F = 0x1F + 0x40. The enum has no [Flags], so
        /// a combination not listed displays as its number.
        /// </summary>
        FiredAuto = 0x19,
        FiredAutoReturnNotDetected = 0x1D,
        FiredAutoReturnDetected = 0x1F,
        NoFlashFunction = 0x20,
        FiredRedEye = 0x41,
        FiredRedEyeReturnNotDetected = 0x45,
        FiredRedEyeReturnDetected = 0x47,
        FiredCompulsoryRedEye = 0x49,
        FiredCompulsoryRedEyeReturnNotDetected = 0x4D,
        FiredCompulsoryRedEyeReturnDetected = 0x4F,
        FiredAutoRedEye = 0x59,
        FiredAutoRedEyeReturnNotDetected = 0x5D,
        FiredAutoRedEyeReturnDetected = 0x5F
    }

    public enum MeteringMode
    {
        Unknown = 0,
        Average = 1,
        CenterWeightedAverage = 2,
        Spot = 3,
        MultiSpot = 4,
        Pattern = 5,
        Partial = 6,
        /// <summary>
        /// The listed values have gaps, so a stored 7 has no member and displays as the number.
        /// </summary>
        Other = 255
    }

    public enum LightSource
    {
        Unknown = 0,
        Daylight = 1,
        Fluorescent = 2,
        Tungsten = 3,
        Flash = 4,
        FineWeather = 9,
        CloudyWeather = 10,
        Shade = 11,
        DaylightFluorescent = 12,
        DayWhiteFluorescent = 13,
        CoolWhiteFluorescent = 14,
        WhiteFluorescent = 15,
        WarmWhiteFluorescent = 16,
        StandardLightA = 17,
        StandardLightB = 18,
        StandardLightC = 19,
        D55 = 20,
        D65 = 21,
        D75 = 22,
        D50 = 23,
        /// <summary>
        /// The split alone would give "ISOStudio Tungsten", since no break falls between two
        /// capitals.
        /// </summary>
        [Description("ISO studio tungsten")]
        ISOStudioTungsten = 24,
        Other = 255
    }

    public enum SensingMethod
    {
        NotDefined = 1,
        OneChipColorArea = 2,
        TwoChipColorArea = 3,
        ThreeChipColorArea = 4,
        ColorSequentialArea = 5,
        Trilinear = 7,
        ColorSequentialLinear = 8
    }

    public enum SceneType
    {
        DirectlyPhotographed = 1
    }

    public enum CustomRendered
    {
        NormalProcess = 0,
        CustomProcess = 1
    }

    public enum WhiteBalance
    {
        Auto = 0,
        Manual = 1
    }

    public enum SceneCaptureType
    {
        Standard = 0,
        Landscape = 1,
        Portrait = 2,
        NightScene = 3
    }

    public enum GainControl
    {
        None = 0,
        LowGainUp = 1,
        HighGainUp = 2,
        LowGainDown = 3,
        HighGainDown = 4
    }

    public enum Contrast
    {
        Normal = 0,
        Soft = 1,
        Hard = 2
    }

    public enum Saturation
    {
        Normal = 0,
        Low = 1,
        High = 2
    }

    public enum Sharpness
    {
        Normal = 0,
        Soft = 1,
        Hard = 2
    }

    public enum SubjectDistanceRange
    {
        Unknown = 0,
        Macro = 1,
        CloseView = 2,
        DistantView = 3
    }

    // The GPS references are one ASCII letter in the file.
    public enum GPSLatitudeRef
    {
        /// <summary>
        /// Create reads the first byte of the Ascii entry, so 'N' (78) maps to North; the
        /// two-argument ExifEnumProperty constructor writes it back as Ascii with count 2, the
        /// letter then a NUL.
        /// </summary>
        North = 'N',
        South = 'S'
    }

    public enum GPSLongitudeRef
    {
        East = 'E',
        West = 'W'
    }

    public enum GPSAltitudeRef
    {
        /// <summary>
        /// Written as a single Byte by the two-argument ExifEnumProperty constructor; Create reads
        /// it from d[0].
        /// </summary>
        AboveSeaLevel = 0,
        BelowSeaLevel = 1
    }
}
