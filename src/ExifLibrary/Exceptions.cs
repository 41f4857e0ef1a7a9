/*
 * Declares four exception types for the Exif reader, each with a parameterless constructor that
 * supplies a fixed default message and a second constructor that passes the caller's message
 * straight to Exception.
 */
using System;

namespace ExifLibrary
{
    /// <summary>
    /// Neither constructor accepts an inner exception, so a caught cause cannot be attached when
    /// one of these is thrown.
    /// </summary>
    public class NotValidExifFileException : Exception
    {
        public NotValidExifFileException() : base("Not a valid JPEG/Exif file.") { }
        public NotValidExifFileException(string message) : base(message) { }
    }

    public class UnknownIFDSectionException : Exception
    {
        public UnknownIFDSectionException() : base("Unknown IFD section.") { }
        public UnknownIFDSectionException(string message) : base(message) { }
    }

    public class UnknownEnumTypeException : Exception
    {
        public UnknownEnumTypeException() : base("Unknown enum type.") { }
        public UnknownEnumTypeException(string message) : base(message) { }
    }

    public class IFD0IsEmptyException : Exception
    {
        public IFD0IsEmptyException() : base("0th IFD section cannot be empty.") { }
        public IFD0IsEmptyException(string message) : base(message) { }
    }
}
