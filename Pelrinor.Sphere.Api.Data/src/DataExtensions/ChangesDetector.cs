/*
 * Compares two objects of the same class property by property through reflection and lists the
 * properties whose values differ, each with a title, old value and new value. Only readable
 * properties of value types and strings are compared, plus DateOnly arrays in GetChangedValues.
 * Callers pick properties with lambda selectors, which GetPropertyName reduces to names that are
 * matched against the reflected properties to attach display titles. GetChangedValues can also
 * convert enum values and date arrays before comparing, so the reported values are the converted
 * forms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
    public static class ChangesDetector
    {
        /// <summary>
        /// Single difference entry; ValueName holds the caller's title when one was supplied, else
        /// the property name.
        /// </summary>
        public class ChangedValue : IChangedValue
        {
            public string ValueName { get; set; }
            public object OldValue { get; set; }
            public object NewValue { get; set; }

            public ChangedValue(string valueName, object oldValue, object newValue)
            {
                ValueName = valueName;
                OldValue = oldValue;

                NewValue = newValue;
            }
        }

        /// <summary>
        /// Titles come from (selector, title) tuples; when no tuple matches, FirstOrDefault yields
        /// a default tuple whose title is null, so the property name is used instead.
        /// </summary>
        [Obsolete("Use method GetChangedValues")]
        public static IEnumerable<IChangedValue> GetChanges<T>(T oldValue, T newValue,
            params (Expression<Func<T, object>> propName, string title)[] propNames)
            where T : class
        {
            var result = new List<ChangedValue>();

            foreach (var propInfo in typeof(T).GetProperties()
                         .Where(x => (x.CanRead && (x.PropertyType.IsValueType || x.PropertyType == typeof(string)))
                                     || x.PropertyType.IsEnum))
            {
                var oldPropValue = typeof(T).GetProperty(propInfo.Name)?.GetValue(oldValue);
                var newPropValue = typeof(T).GetProperty(propInfo.Name)?.GetValue(newValue);

                if (oldPropValue != null && !oldPropValue.Equals(newPropValue)
                    || newPropValue != null && !newPropValue.Equals(oldPropValue))
                {
                    var title = propNames.Where(x => propInfo.Name == GetPropertyName(x.propName))
                                    .FirstOrDefault()
                                    .title
                                ?? propInfo.Name;

                    result.Add(new ChangedValue(title, oldPropValue, newPropValue));
                }
            }

            return result;
        }

        public static IEnumerable<IChangedValue> GetChangedValues<T>(this T oldValue, T newValue,
            params ChangedPropertyInfo<T>[] propsInfo)
            where T : class
        {
            var result = new List<ChangedValue>();

            foreach (var propInfo in typeof(T).GetProperties()
                         .Where(x => (
                                         x.CanRead
                                         && (x.PropertyType.IsValueType
                                             || x.PropertyType == typeof(string)
                                             || x.PropertyType == typeof(DateOnly[]))
                                     ) || x.PropertyType.IsEnum))
            {
                // The first selector that resolves to this property's name supplies the reported
                // name and decides which conversions apply.
                var propInfoCustom = propsInfo.FirstOrDefault(x => GetPropertyName(x.Property).Equals(propInfo.Name));
                var oldPropValue = typeof(T).GetProperty(propInfo.Name)?.GetValue(oldValue);
                var newPropValue = typeof(T).GetProperty(propInfo.Name)?.GetValue(newValue);

                // Enum conversion runs only when the caller passed an enum PropertyType; values
                // not defined in that enum become null, and defined ones become their Description
                // text (empty if the member has none).
                if (propInfoCustom?.PropertyType != null && propInfoCustom.PropertyType.IsEnum)
                {
                    oldPropValue = oldPropValue == null
                                   || !propInfoCustom.PropertyType.IsEnumDefined(oldPropValue) ? null
                        : (Enum.ToObject(propInfoCustom.PropertyType, oldPropValue) as Enum)?.GetEnumDescription();
                    newPropValue = newPropValue == null
                                   || !propInfoCustom.PropertyType.IsEnumDefined(newPropValue) ? null
                        : (Enum.ToObject(propInfoCustom.PropertyType, newPropValue) as Enum)?.GetEnumDescription();
                }

                // Dates are sorted before joining, so two arrays holding the same dates in a
                // different order produce equal strings and are not reported.
                if (propInfoCustom?.PropertyType != null && propInfoCustom.PropertyType == typeof(DateOnly[]))
                {
                    oldPropValue = oldPropValue is DateOnly[] dates
                        ? string.Join(", ", dates.OrderBy(x => x).Select(x => x.ToString()))
                        : null;

                    newPropValue = newPropValue is DateOnly[] newDates
                        ? string.Join(", ", newDates.OrderBy(x => x).Select(x => x.ToString()))
                        : null;
                }

                // A change needs a non-null side that differs from the other: null and null is no
                // change, while 5 and null is a change.
                if (oldPropValue != null && !oldPropValue.Equals(newPropValue)
                    || newPropValue != null && !newPropValue.Equals(oldPropValue))
                {
                    result.Add(new ChangedValue(propInfoCustom?.Name ?? propInfo.Name, oldPropValue, newPropValue));
                }
            }

            return result;
        }

        /// <summary>
        /// Accepts x =&gt; x.Prop and also x =&gt; (object)x.Prop, where boxing a value-type
        /// property wraps the member access in a Convert node; any other shape, or a field instead
        /// of a property, gives an empty string, which matches no property.
        /// </summary>
        public static string GetPropertyName<T, TProp>(Expression<Func<T, TProp>> propSelector)
            where T : class
        {
            if (propSelector.Body is MemberExpression memberExpression)
                return (memberExpression.Member as PropertyInfo)?.Name ?? string.Empty;

            return (((propSelector.Body as UnaryExpression)?.Operand as MemberExpression)?.Member as PropertyInfo)?.Name
                   ?? string.Empty;
        }
    }

    /// <summary>
    /// Caller-side description of one property: the selector, the title to report, and an optional
    /// type that turns on enum or date-array conversion.
    /// </summary>
    public class ChangedPropertyInfo<T>
    {
        public Expression<Func<T, object>> Property { get; private set; }
        public string Name { get; private set; }
        public Type PropertyType { get; private set; }

        public ChangedPropertyInfo(Expression<Func<T, object>> property, string name, Type propertyType = null)
        {
            Property = property;
            Name = name;
            PropertyType = propertyType;
        }
    }
}
