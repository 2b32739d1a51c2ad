/*
 * Enum helpers: one expands a bit-flag integer into the enum values it covers, the other reads a
 * member's Description attribute text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace Pelrinor.Sphere.Api.Data.DataExtensions;

public static class EnumExt
{
    /// <summary>
    /// Yields each defined value whose bitwise AND with the flag is positive, e.g. values 1, 2, 4
    /// with flag 5 give 1 and 4; a zero value is never yielded.
    /// </summary>
    public static IEnumerable<int> GetEnumList<T>(int enumValueFlag)
        where T : struct, Enum
    {
        Array values = Enum.GetValues(typeof(T));

        if (values == null)
            yield break;

        if (values.Length == 0)
            yield break;

        foreach (var value in values)
        {
            if (value != null && ((int)value & enumValueFlag) > 0)
                yield return (int)value;
        }
    }

    /// <summary>
    /// Returns an empty string when the value has no named member, as with a combination of flags,
    /// or when the member lacks a Description attribute.
    /// </summary>
    public static string GetEnumDescription(this Enum value)
    {
        Type type = value.GetType();
        string name = Enum.GetName(type, value);
        if (!string.IsNullOrEmpty(name))
        {
            FieldInfo field = type.GetField(name);
            if (field != null)
            {
                Attribute attr = Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
                if (attr != null)
                {
                    return (attr as DescriptionAttribute)?.Description;
                }
            }
        }
        return string.Empty;
    }
}
