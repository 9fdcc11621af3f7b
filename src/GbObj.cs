using System;
using System.Collections.Generic;

namespace Definer
{
    /// <summary>
    /// The types a prop holds.
    /// </summary>
    public enum GbSystemType
    {
        Int,
        Float,
        Bool,
        String
    }

    public class GbObj
    {
        public List<Prop> Props { get; } = new List<Prop>();

        public void AddNewProp(string strName, object objValue, GbSystemType type)
        {
            Props.Add(new Prop(strName, objValue, type));
        }

        /// <summary>
        /// Reads the enum's name, e.g. "Int"; an unknown name throws and so ends the load.
        /// </summary>
        public static GbSystemType StringTypeToGbSystemType(string strType)
        {
            return (GbSystemType)Enum.Parse(typeof(GbSystemType), strType, true);
        }
    }
}
