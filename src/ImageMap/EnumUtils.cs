using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.ComponentModel;

namespace ImageMap
{
    public class EnumUtils
    {
        /// <summary>
        /// Inserts a space at each lower-to-upper boundary: "GpsLatitudeRef" becomes "Gps Latitude
        /// Ref". Runs of capitals are not split, so "ISOSpeed" stays unchanged, and no leading
        /// space is added.
        /// </summary>
        private static string HumanizeString(string source)
        {
            StringBuilder sb = new StringBuilder();
            char previous = '\x0';
            foreach (char current in source)
            {
                if (char.IsLower(previous) && char.IsUpper(current))
                {
                    sb.Append(' ');
                }

                sb.Append(current);
                previous = current;
            }
            return sb.ToString();
        }

        public static string StringValueOf(Enum value)
        {
            // Get the type
            Type type = value.GetType();

            // Get fieldinfo for this type
            FieldInfo fieldInfo = type.GetField(value.ToString());

            // An undefined number or a combined flags value has no field of that name, so the
            // result is empty.
            if (fieldInfo == null) return string.Empty;
             // Return the first if there was a match.
            DescriptionAttribute[] attribs = fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), false) as DescriptionAttribute[];
            // A Description attribute takes precedence over the humanized name.
            if (0 < attribs.Length)
                return attribs[0].Description;

            return HumanizeString(value.ToString());
        }

        //Gets the list of all the possible values of the Enum
        public static IEnumerable<Enum> GetValues(Enum enumeration)
        {
            //List to store the enumerations
            List<Enum> enumerations = new List<Enum>();
            //Get all the memberInfo (FieldInfos) of the enumeration type
            foreach (FieldInfo fieldInfo in enumeration.GetType().GetFields(BindingFlags.Static | BindingFlags.Public))
            {
                    //Add the enum of type to the fields
                    enumerations.Add((Enum)fieldInfo.GetValue(enumeration));
            }

            // The argument only supplies the enum type; its own value has no effect on the result.
            return enumerations;
        }
    }
}
