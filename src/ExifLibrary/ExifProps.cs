/*
 * Exposes the tags of one ImageFile as typed, nullable properties and turns raw tag values into
 * display strings or signed GPS numbers. Every getter looks up one tag, or a pair of tags, in the
 * wrapped file's Properties dictionary and returns null when a tag is missing. Setters for GPS and
 * text tags write new property objects into that same dictionary, or remove the tags when given
 * null. Reference tags (hemisphere, above or below sea level) are kept together with their value
 * tags. The file also holds a helper for reading exactly N bytes from a stream and a simple holder
 * for one JPEG marker section.
 */
using System;
using System.IO;
using System.Text;

namespace ExifLibrary
{
	#region ExifInfo
	/// <summary>
	/// Reads and writes go straight to the ImageFile passed to the constructor, so a change made
	/// through this wrapper shows up in that file's Properties.
	/// </summary>
	public class ExifInfo
	{
		/// <summary>
		/// Highest character code treated as single-byte text; any character above it makes
		/// GetEncoding choose UTF-16.
		/// </summary>
		const int MaxAnsiCode = 255;
		ImageFile _exif;

		public ImageFile Exif
		{
			get { return _exif; }
		}

		public ExifInfo(ImageFile exif)
		{
			_exif = exif;
		}

		/// <summary>
		/// Scans the string and returns Encoding.Unicode when any character is above 255, otherwise
		/// null. For example, "Café" returns null and "Кот" returns Unicode. An empty string
		/// returns null. A null input throws when its Length is read.
		/// </summary>
		public static Encoding GetEncoding(string input)
		{
			bool isEncodingIsUnicode = false;
			for (int i = 0; i < input.Length; i++)
			{
				if (input[i] > MaxAnsiCode) // check extended symbols are present in the string
				{
					isEncodingIsUnicode = true;
					break;
				}
			}
			if (isEncodingIsUnicode)
				return Encoding.Unicode;
			return null;
		}

		#region Properties
		/// <summary>
		/// Each enum-typed getter follows the same pattern: it unboxes the stored tag value to the
		/// enum, or returns null when the tag is absent.
		/// </summary>
		public Compression? ExifCompression
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.Compression, out ep))
					return (Compression)ep.Value;
				return null;
			}
		}

		public PhotometricInterpretation? ExifPhotometricInterpretation
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.PhotometricInterpretation, out ep))
					return (PhotometricInterpretation)ep.Value;
				return null;
			}
		}

		public Orientation? ExifOrientation
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.Orientation, out ep))
					return (Orientation)ep.Value;
				return null;
			}
		}

		public PlanarConfiguration? ExifPlanarConfiguration
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.PlanarConfiguration, out ep))
					return (PlanarConfiguration)ep.Value;
				return null;
			}
		}

		public YCbCrPositioning? ExifYCbCrPositioning
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.YCbCrPositioning, out ep))
					return (YCbCrPositioning)ep.Value;
				return null;
			}
		}

		public ResolutionUnit? ExifResolutionUnit
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.ResolutionUnit, out ep))
					return (ResolutionUnit)ep.Value;
				return null;
			}
		}

		public ColorSpace? ExifColorSpace
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.ColorSpace, out ep))
					return (ColorSpace)ep.Value;
				return null;
			}
		}

		public ExposureProgram? ExifExposureProgram
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.ExposureProgram, out ep))
					return (ExposureProgram)ep.Value;
				return null;
			}
		}

		public string ExifExposureTime
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.ExposureTime, out ep))
				{
					// Shows the raw fraction without reducing it, so a stored 10/2500 prints as
					// "10/2500 sec." and not "1/250 sec.". The invariant culture keeps the output
					// the same in every locale.
					return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}/{1} sec.", ((MathEx.UFraction32)ep.Value).Numerator, ((MathEx.UFraction32)ep.Value).Denominator);
				}
				return null;
			}
		}

		public string ExifFNumber
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.FNumber, out ep))
				{
					// The number's text comes from the stored value's own ToString, so its
					// precision and form depend on that type. Only the "F-" prefix is added here.
					return string.Format(System.Globalization.CultureInfo.InvariantCulture, "F-{0}", ep.Value.ToString());
				}
				return null;
			}
		}

		public string ExifFocalLength
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.FocalLength, out ep))
				{
					return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} mm.", ep.Value.ToString());
				}
				return null;
			}
		}

		public string ExifFocalLengthIn35mmFilm
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.FocalLengthIn35mmFilm, out ep))
				{
					return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} mm.", ep.Value.ToString());
				}
				return null;
			}
		}

		public string ExifISOSpeedRatings
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.ISOSpeedRatings, out ep))
				{
					// Returned as the stored value's ToString, with no unit added.
					return ep.Value.ToString();
				}
				return null;
			}
		}

		public string ExifXResolution
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.XResolution, out ep))
					return ep.Value.ToString();
				return null;
			}
		}

		public string ExifYResolution
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.YResolution, out ep))
					return ep.Value.ToString();
				return null;
			}
		}

		public MeteringMode? ExifMeteringMode
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.MeteringMode, out ep))
					return (MeteringMode)ep.Value;
				return null;
			}
		}

		public LightSource? ExifLightSource
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.LightSource, out ep))
					return (LightSource)ep.Value;
				return null;
			}
		}

		public Flash? ExifFlash
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.Flash, out ep))
					return (Flash)ep.Value;
				return null;
			}
		}

		public SensingMethod? ExifSensingMethod
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.SensingMethod, out ep))
					return (SensingMethod)ep.Value;
				return null;
			}
		}

		public FileSource? ExifFileSource
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.FileSource, out ep))
					return (FileSource)ep.Value;
				return null;
			}
		}

		public SceneType? ExifSceneType
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.SceneType, out ep))
					return (SceneType)ep.Value;
				return null;
			}
		}

		public CustomRendered? ExifCustomRendered
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.CustomRendered, out ep))
					return (CustomRendered)ep.Value;
				return null;
			}
		}

		public ExposureMode? ExifExposureMode
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.ExposureMode, out ep))
					return (ExposureMode)ep.Value;
				return null;
			}
		}

		public WhiteBalance? ExifWhiteBalance
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.WhiteBalance, out ep))
					return (WhiteBalance)ep.Value;
				return null;
			}
		}

		public SceneCaptureType? ExifSceneCaptureType
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.SceneCaptureType, out ep))
					return (SceneCaptureType)ep.Value;
				return null;
			}
		}

		public GainControl? ExifGainControl
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.GainControl, out ep))
					return (GainControl)ep.Value;
				return null;
			}
		}

		public Contrast? ExifContrast
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.Contrast, out ep))
					return (Contrast)ep.Value;
				return null;
			}
		}

		public Saturation? ExifSaturation
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.Saturation, out ep))
					return (Saturation)ep.Value;
				return null;
			}
		}

		public Sharpness? ExifSharpness
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.Sharpness, out ep))
					return (Sharpness)ep.Value;
				return null;
			}
		}

		public SubjectDistanceRange? ExifSubjectDistanceRange
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.SubjectDistanceRange, out ep))
					return (SubjectDistanceRange)ep.Value;
				return null;
			}
		}

		/// <summary>
		/// Signed altitude: both GPSAltitudeRef and GPSAltitude must be present, otherwise the
		/// result is null.
		/// </summary>
		public float? ExifAltitude
		{
			get
			{
				ExifProperty ref_ep, ep;
				if (_exif.Properties.TryGetValue(ExifTag.GPSAltitudeRef, out ref_ep) && _exif.Properties.TryGetValue(ExifTag.GPSAltitude, out ep))
				{
					// A zero denominator would divide by zero, so that case falls through to null.
					// Example: 1234/10 with BelowSeaLevel gives 123.4 × -1 = -123.4.
					if (((MathEx.UFraction32)ep.Value).Denominator > 0)
						return ((float)((MathEx.UFraction32)ep.Value).Numerator / ((MathEx.UFraction32)ep.Value).Denominator) * ((GPSAltitudeRef)ref_ep.Value == GPSAltitudeRef.BelowSeaLevel ? -1 : 1);
				}
				return null;
			}
			// Null removes both altitude tags. Any other value is split into a sign, stored as the
			// reference tag, and a magnitude, stored as an unsigned fraction.
			set
			{
				if (value == null)
				{
					if (_exif.Properties.ContainsKey(ExifTag.GPSAltitudeRef))
						_exif.Properties.Remove(ExifTag.GPSAltitudeRef);
					if (_exif.Properties.ContainsKey(ExifTag.GPSAltitude))
						_exif.Properties.Remove(ExifTag.GPSAltitude);
				}
				else
				{
					// Negative altitudes become BelowSeaLevel plus their absolute value, because
					// the fraction type is unsigned. Zero and positive values are stored as
					// AboveSeaLevel.
					if (value < 0)
					{
						_exif.Properties[ExifTag.GPSAltitudeRef] = new ExifEnumProperty<GPSAltitudeRef>(ExifTag.GPSAltitudeRef, GPSAltitudeRef.BelowSeaLevel);
						value *= -1;
					}
					else
						_exif.Properties[ExifTag.GPSAltitudeRef] = new ExifEnumProperty<GPSAltitudeRef>(ExifTag.GPSAltitudeRef, GPSAltitudeRef.AboveSeaLevel);
					_exif.Properties[ExifTag.GPSAltitude] = new ExifURational(ExifTag.GPSAltitude, new MathEx.UFraction32(value.Value));
				}
			}
		}

		/// <summary>
		/// Signed decimal latitude: the stored degrees/minutes/seconds value is converted by
		/// ToFloat and negated when the reference is South. Both tags are needed.
		/// </summary>
		public float? ExifLatitude
		{
			get
			{
				ExifProperty ref_ep, ep;
				if (_exif.Properties.TryGetValue(ExifTag.GPSLatitudeRef, out ref_ep) && _exif.Properties.TryGetValue(ExifTag.GPSLatitude, out ep))
					return (float)((GPSLatitudeLongitude)ep).ToFloat() * ((GPSLatitudeRef)ref_ep.Value == GPSLatitudeRef.South ? -1 : 1);
				return null;
			}
			// Null removes both latitude tags. Otherwise the hemisphere goes in GPSLatitudeRef and
			// the absolute value in degrees, minutes and seconds.
			set
			{
				if (value == null)
				{
					if (_exif.Properties.ContainsKey(ExifTag.GPSLatitudeRef))
						_exif.Properties.Remove(ExifTag.GPSLatitudeRef);
					if (_exif.Properties.ContainsKey(ExifTag.GPSLatitude))
						_exif.Properties.Remove(ExifTag.GPSLatitude);
				}
				else
				{
					double lat = value.Value;
					if (lat < 0)
					{
						_exif.Properties[ExifTag.GPSLatitudeRef] = new ExifEnumProperty<GPSLatitudeRef>(ExifTag.GPSLatitudeRef, GPSLatitudeRef.South);
						lat *= -1;
					}
					else
						_exif.Properties[ExifTag.GPSLatitudeRef] = new ExifEnumProperty<GPSLatitudeRef>(ExifTag.GPSLatitudeRef, GPSLatitudeRef.North);
					// Example: -33.8688 becomes South and 33.8688, so deg = 33, tmp = 60 × 0.8688
					// = 52.128, min = 52, sec = 60 × 0.128 = 7.68. Minutes are whole numbers and
					// seconds keep the fraction.
					double deg = Math.Floor(lat);
					double min;
					double sec;
					double tmp = 60 * (lat - deg);
					min = Math.Floor(tmp);
					sec = 60 * (tmp - min);
					_exif.Properties[ExifTag.GPSLatitude] = new GPSLatitudeLongitude(ExifTag.GPSLatitude, (float)deg, (float)min, (float)sec);
				}
			}
		}

		/// <summary>
		/// Same scheme as ExifLatitude, with West as the negative side.
		/// </summary>
		public float? ExifLongitude
		{
			get
			{
				ExifProperty ref_ep, ep;
				if (_exif.Properties.TryGetValue(ExifTag.GPSLongitudeRef, out ref_ep) && _exif.Properties.TryGetValue(ExifTag.GPSLongitude, out ep))
					return (float)((GPSLatitudeLongitude)ep).ToFloat() * ((GPSLongitudeRef)ref_ep.Value == GPSLongitudeRef.West ? -1 : 1);
				return null;
			}
			set
			{
				if (value == null)
				{
					if (_exif.Properties.ContainsKey(ExifTag.GPSLongitudeRef))
						_exif.Properties.Remove(ExifTag.GPSLongitudeRef);
					if (_exif.Properties.ContainsKey(ExifTag.GPSLongitude))
						_exif.Properties.Remove(ExifTag.GPSLongitude);
				}
				else
				{
					// Negative longitudes are stored as West with their absolute value, and zero
					// or positive ones as East. They are then split into degrees, minutes and
					// seconds the same way as latitude.
					double lon = value.Value;
					if (lon < 0)
					{
						_exif.Properties[ExifTag.GPSLongitudeRef] = new ExifEnumProperty<GPSLongitudeRef>(ExifTag.GPSLongitudeRef, GPSLongitudeRef.West);
						lon *= -1;
					}
					else
						_exif.Properties[ExifTag.GPSLongitudeRef] = new ExifEnumProperty<GPSLongitudeRef>(ExifTag.GPSLongitudeRef, GPSLongitudeRef.East);
					double deg = Math.Floor(lon);
					double min;
					double sec;
					double tmp = 60 * (lon - deg);
					min = Math.Floor(tmp);
					sec = 60 * (tmp - min);
					_exif.Properties[ExifTag.GPSLongitude] = new GPSLatitudeLongitude(ExifTag.GPSLongitude, (float)deg, (float)min, (float)sec);
				}
			}
		}

		/// <summary>
		/// The getter returns null when the stored value is not a string.
		/// </summary>
		public string ExifDescription
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.ImageDescription, out ep))
					return ep.Value as string;
				return null;
			}
			set
			{
				// The encoding from GetEncoding is passed along with the text, so the string is
				// tagged as UTF-16 only when it holds characters above 255. Null removes the tag.
				if (value != null)
					_exif.Properties[ExifTag.ImageDescription] = new ExifEncodedString(ExifTag.ImageDescription, value, GetEncoding(value));
				else if (_exif.Properties.ContainsKey(ExifTag.ImageDescription))
					_exif.Properties.Remove(ExifTag.ImageDescription);
			}
		}

		/// <summary>
		/// Read-only; no setter is offered for this tag.
		/// </summary>
		public string ExifMake
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.Make, out ep))
					return ep.Value as string;
				return null;
			}
		}

		public string ExifModel
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.Model, out ep))
					return ep.Value as string;
				return null;
			}
		}

		public string ExifSoftware
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.Software, out ep))
					return ep.Value as string;
				return null;
			}
			set
			{
				if (value != null)
					_exif.Properties[ExifTag.Software] = new ExifEncodedString(ExifTag.Software, value, GetEncoding(value));
				else if (_exif.Properties.ContainsKey(ExifTag.Software))
					_exif.Properties.Remove(ExifTag.Software);
			}
		}

		public string ExifArtist
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.Artist, out ep))
					return ep.Value as string;
				return null;
			}
			set
			{
				if (value != null)
					_exif.Properties[ExifTag.Artist] = new ExifEncodedString(ExifTag.Artist, value, GetEncoding(value));
				else if (_exif.Properties.ContainsKey(ExifTag.Artist))
					_exif.Properties.Remove(ExifTag.Artist);
			}
		}

		public string ExifCopyright
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.Copyright, out ep))
					return ep.Value as string;
				return null;
			}
			set
			{
				if (value != null)
					_exif.Properties[ExifTag.Copyright] = new ExifEncodedString(ExifTag.Copyright, value, GetEncoding(value));
				else if (_exif.Properties.ContainsKey(ExifTag.Copyright))
					_exif.Properties.Remove(ExifTag.Copyright);
			}
		}

		public string ExifUserComment
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.UserComment, out ep))
					return ep.Value as string;
				return null;
			}
			set
			{
				if (value != null)
					_exif.Properties[ExifTag.UserComment] = new ExifEncodedString(ExifTag.UserComment, value, GetEncoding(value));
				else if (_exif.Properties.ContainsKey(ExifTag.UserComment))
					_exif.Properties.Remove(ExifTag.UserComment);
			}
		}

		/// <summary>
		/// Reads DateTimeOriginal, not the DateTime tag, and unboxes it directly to DateTime.
		/// </summary>
		public DateTime? ExifDateTime
		{
			get
			{
				ExifProperty ep;
				if (_exif.Properties.TryGetValue(ExifTag.DateTimeOriginal, out ep))
					return (DateTime)ep.Value;
				return null;
			}
		}
		#endregion
	}
	#endregion
	#region ExifExtensionMethods
	public static class ExifExtensionMethods
	{
		/// <summary>
		/// Reads until count bytes have been filled, because a single Read may return fewer bytes
		/// than asked for. A count of zero returns an empty array without reading.
		/// </summary>
		public static byte[] ReadBytes(FileStream stream, int count)
		{
			byte[] buffer = new byte[count];
			int pos = 0, r = count;
			while (r > 0)
			{
				int n = stream.Read(buffer, pos, r);
				// End of stream before the buffer is full gives null, not a partial buffer, so
				// callers must check for null.
				if (n <= 0)
					return null;
				r -= n;
				pos += n;
			}
			return buffer;
		}

		/// <summary>
		/// Writes the whole buffer in one call, starting at offset 0.
		/// </summary>
		public static void WriteBytes(FileStream stream, byte[] buffer)
		{
			stream.Write(buffer, 0, buffer.Length);
		}
	}
	#endregion
	#region JPEG structures
	/// <summary>
	/// One JPEG segment: its marker, its header bytes and any entropy-coded data after it.
	/// </summary>
	public class JPEGSection
	{
		public JPEGMarker Marker
		{
			get;
			private set;
		}
		public byte[] Header { get; set; }
		public byte[] EntropyData { get; set; }

		public JPEGSection(JPEGMarker marker, byte[] data, byte[] entropydata)
		{
			Marker = marker;
			Header = data;
			EntropyData = entropydata;
		}

		/// <summary>
		/// Marker-only sections get empty arrays rather than null, so ToString can read their
		/// lengths.
		/// </summary>
		public JPEGSection(JPEGMarker marker)
			:
			this(marker, new byte[] { }, new byte[] { })
		{
		}

		public override string ToString()
		{
			// Example output: "SOI => Header: 0 bytes, Entropy Data: 0 bytes" for a section made
			// with only a marker.
			return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} => Header: {1} bytes, Entropy Data: {2} bytes", Marker, Header.Length, EntropyData.Length);
		}
	}
	#endregion
}
