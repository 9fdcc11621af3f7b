/*
 * A named value of an object, kept with its GbSystemType, that is turned to and from the text of
 * an OBPR line.
 */
using System;
using System.Globalization;

namespace Definer
{
    public class Prop
    {
        public string Name { get; set; }
        public object Value { get; set; }
        public GbSystemType Type { get; set; }

        public Prop(string strName, object objValue, GbSystemType type)
        {
            Name = strName;
            Value = objValue;
            Type = type;
        }

        /// <summary>
        /// "name" System.Int32 "10" Int: the four tokens after OBPR that DatFile reads back.
        /// </summary>
        public static string Serialize(Prop prop)
        {
            return "\"" + prop.Name + "\" " + prop.Value.GetType().FullName + " \"" + Convert.ToString(prop.Value, CultureInfo.InvariantCulture) + "\" " + prop.Type;
        }

        /// <summary>
        /// strType is a full type name such as System.Single, and an unknown name throws; the
        /// invariant culture makes "1.5" read as 1.5f on any machine.
        /// </summary>
        public static object parsePropValue(string strType, string strValue)
        {
            return Convert.ChangeType(strValue, System.Type.GetType(strType, true), CultureInfo.InvariantCulture);
        }
    }
}
