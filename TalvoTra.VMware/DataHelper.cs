/*
 * Static helpers for Vim25Api data: GetPropertyValue finds a propSet entry by case-insensitive
 * name and casts its val, and First throws if none matches. MakeTypeInfo returns the type followed
 * by the property names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vim25Api;
using TalvoTra.Core;

namespace TalvoTra.VMware
{
    public class DataHelper
    {
        public static T GetPropertyValue<T>(ObjectContent obj, string name)
        {
            return (T)obj.propSet.First(dp => dp.name.Equals(name, StringComparison.InvariantCultureIgnoreCase)).val;
        }

        public static string[] MakeTypeInfo(string type, ICollection<string> properties)
        {
            List<string> ret = new List<string>(1 + properties.Count) { type };
            ret.AddRange(properties);
            return ret.ToArray();
        }

    }
}
