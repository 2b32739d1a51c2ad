/*
 * Turns a client-supplied condition name, a property name and a raw value into an expression-tree
 * predicate over T that can be passed to IQueryable.Where. GetConditionByClientSideName uses
 * reflection to find the single static generic method in FilterConditions whose FilterCondition
 * attribute matches the name, closes it over T and returns it as a delegate. Each handler builds a
 * parameter, reads the named property, deserializes the value to the property's type through
 * Utils.Deserialize and combines the two. Comparisons go through MakePropertyCondition, and text
 * matching goes through MakeStringPropertyCondition, which builds a wildcard pattern. Handlers
 * keep no state, so each call builds a fresh expression.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Pelrinor.Sphere.Api.LazyLoad.Internal.Extensions;
using Microsoft.EntityFrameworkCore;
using static Pelrinor.Sphere.Api.LazyLoad.Internal.Extensions.ReflectionHelpers;

namespace Pelrinor.Sphere.Api.LazyLoad.Internal
{
    /// <summary>
    /// Marks a handler with one client-side condition name; several attributes on one method let
    /// that handler serve several names, as EqualCondition does for both "equals" and "dateIs".
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    internal class FilterConditionAttribute : Attribute
    {
        public string ConditionName { get; }

        public FilterConditionAttribute(string conditionName)
        {
            ConditionName = conditionName;
        }
    }
    
    /// <summary>
    /// Discovery only finds a method that is static and generic, takes parameters (string, object)
    /// and carries at least one FilterCondition attribute; the private helpers at the bottom take
    /// three parameters and have no attribute, so they are never matched.
    /// </summary>
    internal class FilterConditions
    {
        /// <summary>
        /// Получить handler конкретного условия по имени, переданного клиентом
        /// </summary>
        public static Func<string, object, Expression<Func<T, bool>>> GetConditionByClientSideName<T>(string conditionName)
        {
            // Only the client's name is trimmed; both it and each attribute name are lowercased,
            // so " DateIs " becomes "dateis" and matches [FilterCondition("dateIs")]. A null,
            // empty or all-space name ends up empty and raises ArgumentNullException.
            conditionName = conditionName?.Trim().ToLower();
            if (string.IsNullOrEmpty(conditionName)) throw new ArgumentNullException(nameof(conditionName));
            var handlers = typeof(FilterConditions)
                .GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(x => x.GetCustomAttributes<FilterConditionAttribute>().Any(f => f.ConditionName.ToLower() == conditionName) &&
                            x.IsGenericMethod &&
                            x.GetParameters().Length == 2 && x.GetParameters()[0].ParameterType == typeof(string) &&
                            x.GetParameters()[1].ParameterType == typeof(object))
                .ToArray();
            // A name must resolve to exactly one handler; the same name placed on two methods is
            // reported here, on the first request that uses it, not at startup.
            if (handlers.Length == 0) throw new ArgumentOutOfRangeException(nameof(conditionName), @"No handlers defined for """ + conditionName + @"""");
            if (handlers.Length > 1) throw new ArgumentOutOfRangeException(nameof(conditionName), @"Multiple handlers defined for """ + conditionName + @"""");
            // MakeGenericMethod closes the handler over T first, because CreateDelegate needs a
            // non-generic method; the caller then invokes the returned static delegate with the
            // property name and value.
            return (Func<string, object, Expression<Func<T, bool>>>)handlers[0].MakeGenericMethod(typeof(T)).CreateDelegate(typeof(Func<string, object, Expression<Func<T, bool>>>));
        }

        #region List of conditions

        [FilterCondition("equals")]
        [FilterCondition("dateIs")]
        private static Expression<Func<T, bool>> EqualCondition<T>(string propertyName, object value)
        {
            return MakePropertyCondition<T>(propertyName, ExpressionExtensions.Equal, value);
        }
        
        [FilterCondition("notEquals")]
        [FilterCondition("dateIsNot")]
        private static Expression<Func<T, bool>> NotEqualCondition<T>(string propertyName, object value)
        {
            return MakePropertyCondition<T>(propertyName, ExpressionExtensions.NotEqual, value);
        }
        
        [FilterCondition("contains")]
        private static Expression<Func<T, bool>> StringContainsCondition<T>(string propertyName, object value)
        {
            return MakeStringPropertyCondition<T>(propertyName, nameof(string.Contains), value);
        }
        
        [FilterCondition("notContains")]
        private static Expression<Func<T, bool>> StringNotContainsCondition<T>(string propertyName, object value)
        {
            // Mirrors the Contains branch of MakeStringPropertyCondition, but wraps the match in
            // Not, because that helper has no negated form.
            var parameter = ExpressionExtensions.Parameter<T>();
            var property = parameter.Property(propertyName);
            var type = property.Type;
            if (type != typeof(string)) throw new InvalidOperationException(@"Type of property """ + propertyName + @""" is not a string");
            var v = (Utils.Deserialize(value, type) as string)?.Trim();
            // A blank value after trimming gives a constant-true predicate, so the filter keeps
            // every row instead of excluding them.
            if (string.IsNullOrEmpty(v)) return ExpressionExtensions.Lambda<Func<T, bool>>(ExpressionExtensions.Constant<bool>(true), parameter);
            // With value " ab " the predicate is Not(match(property, "%ab%")), which keeps rows
            // whose text does not contain "ab".
            return ExpressionExtensions.Lambda<Func<T, bool>>(
                ExpressionExtensions.Not(Expression.Call(
                    null,
                    ReflectionHelpers.ILikeMethodInfo,
                    ExpressionExtensions.Constant(null, typeof(DbFunctions)),
                    property,
                    ExpressionExtensions.Variable("%" + v + "%")
                )),
                parameter);
        }

        [FilterCondition("startsWith")]
        private static Expression<Func<T, bool>> StringStartsWithCondition<T>(string propertyName, object value)
        {
            return MakeStringPropertyCondition<T>(propertyName, nameof(string.StartsWith), value);
        }
        
        [FilterCondition("endsWith")]
        private static Expression<Func<T, bool>> StringEndsWithCondition<T>(string propertyName, object value)
        {
            return MakeStringPropertyCondition<T>(propertyName, nameof(string.EndsWith), value);
        }
        
        [FilterCondition("in")]
        private static Expression<Func<T, bool>> InCondition<T>(string propertyName, object value)
        {
            // The value is deserialized as an IEnumerable of the property's own type, so for an
            // int property it must become a list of ints. The predicate is list.Contains(property)
            // through Enumerable.Contains closed over that type; [1, 2] keeps rows whose property
            // is 1 or 2.
            var parameter = ExpressionExtensions.Parameter<T>();
            var property = parameter.Property(propertyName);
            var type = property.Type;
            var listType = typeof(IEnumerable<>).MakeGenericType(type);
            var parsedValue = Utils.Deserialize(value, listType);
            return ExpressionExtensions.Lambda<Func<T, bool>>(
                ExpressionExtensions.CallStatic(
                    ReflectionHelpers.GetGenericMethod(typeof(Enumerable), nameof(Enumerable.Contains), 2, new[] {type}),
                    new[] {ExpressionExtensions.Variable(parsedValue, listType), property} 
                ),
                parameter);
        }

        /// <summary>
        /// Together with "gt" and "dateAfter", this gives date and numeric clients one shared
        /// strict greater-than handler; LessThanCondition does the same for "before", "lt" and
        /// "dateBefore".
        /// </summary>
        [FilterCondition("after")]
        [FilterCondition("gt")]
        [FilterCondition("dateAfter")]
        private static Expression<Func<T, bool>> GreaterThanCondition<T>(string propertyName, object value)
        {
            return MakePropertyCondition<T>(propertyName, ExpressionExtensions.GreaterThan, value);
        }

        [FilterCondition("gte")]
        private static Expression<Func<T, bool>> GreaterThanOrEqualCondition<T>(string propertyName, object value)
        {
            return MakePropertyCondition<T>(propertyName, ExpressionExtensions.GreaterThanOrEqual, value);
        }

        [FilterCondition("before")]
        [FilterCondition("lt")]
        [FilterCondition("dateBefore")]
        private static Expression<Func<T, bool>> LessThanCondition<T>(string propertyName, object value)
        {
            return MakePropertyCondition<T>(propertyName, ExpressionExtensions.LessThan, value);
        }
        
        [FilterCondition("lte")]
        private static Expression<Func<T, bool>> LessThanOrEqualCondition<T>(string propertyName, object value)
        {
            return MakePropertyCondition<T>(propertyName, ExpressionExtensions.LessThanOrEqual, value);
        }

        [FilterCondition("isEmpty")]
        private static Expression<Func<T, bool>> IsEmptyCondition<T>(string propertyName, object value)
        {
            // Takes nothing from value; the parameter is there only so the signature matches what
            // discovery looks for. A string also counts as empty when its Trim() equals "", so "
            // " matches.
            var parameter = ExpressionExtensions.Parameter<T>();
            var property = parameter.Property(propertyName);
            var type = property.Type;
            Expression condition = property.Equal(ExpressionExtensions.Variable(null, type));
            if (type == typeof(string))
                condition = condition.Or(property.Method(nameof(string.Trim)).Equal(ExpressionExtensions.Constant("")));
            return ExpressionExtensions.Lambda<Func<T, bool>>(condition, parameter);
        }
        
        [FilterCondition("isNotEmpty")]
        private static Expression<Func<T, bool>> IsNotEmptyCondition<T>(string propertyName, object value)
        {
            // The negation of IsEmptyCondition. For strings, the null check and the
            // trimmed-not-empty check must both hold, so "  " is excluded.
            var parameter = ExpressionExtensions.Parameter<T>();
            var property = parameter.Property(propertyName);
            var type = property.Type;
            Expression condition = property.NotEqual(ExpressionExtensions.Variable(null, type));
            if (type == typeof(string))
                condition = condition.And(property.Method(nameof(string.Trim)).NotEqual(ExpressionExtensions.Constant("")));
            return ExpressionExtensions.Lambda<Func<T, bool>>(condition, parameter);
        }

        [FilterCondition("between")]
        private static Expression<Func<T, bool>> BetweenCondition<T>(string propertyName, object value)
        {
            // Expects value to deserialize to a sequence of the property's type, with the first
            // element as the lower bound and the last as the upper; both bounds are inclusive. For
            // [10, 20], rows with 10, 15 or 20 match; a one-element list [5] reduces to equality
            // with 5.
            var parameter = ExpressionExtensions.Parameter<T>();
            var property = parameter.Property(propertyName);
            var type = property.Type;
            var listType = typeof(IEnumerable<>).MakeGenericType(type);
            var parsedValue = ExpressionExtensions.Variable(Utils.Deserialize(value, listType), listType);
            var firstMethod = ReflectionHelpers.GetGenericMethod(typeof(Enumerable), nameof(Enumerable.First), 1, new[] {type});
            var lastMethod = ReflectionHelpers.GetGenericMethod(typeof(Enumerable), nameof(Enumerable.Last), 1, new[] {type});
            return ExpressionExtensions.Lambda<Func<T, bool>>(
                ExpressionExtensions.CallStatic(firstMethod, parsedValue)
                    .LessThanOrEqual(property)
                    .And(
                        ExpressionExtensions.CallStatic(lastMethod, parsedValue)
                            .GreaterThanOrEqual(property)
                    ),
                parameter
            );
        }

        [FilterCondition("wholePartEqualCondition")]
        private static Expression<Func<T, bool>> WholePartEqualCondition<T>(string propertyName, object value)
        {
            var parameter = ExpressionExtensions.Parameter<T>();
            var property = parameter.Property(propertyName);
            var type = property.Type;

            // The value is read as a nullable double, and whether it has a fractional part decides
            // the shape of the range below.
            var doubleValue = Utils.Deserialize(value, type) as double?;
            // A whole number covers values from that number up to, not including, the next one. For
            // example, 3 matches 3 through 3.95 but not 4. A fractional value matches only itself.
            var whole = doubleValue % 1 == 0;
            // For 3 the bounds become 3 <= property < 4. For 3.5 both bounds are 3.5, so the two
            // inclusive checks together act as equality.
            var upper = ExpressionExtensions.Variable(whole ? doubleValue + 1 : doubleValue);
            
            return ExpressionExtensions.Lambda<Func<T, bool>>(
                ExpressionExtensions.Variable(doubleValue)
                    .LessThanOrEqual(property)
                    .And(
                        whole ? property.LessThan(upper) : property.LessThanOrEqual(upper)
                    ),
                parameter
            );
        }

        #endregion
        

        /// <summary>
        /// Shared builder for the comparison handlers: it reads the property, deserializes value to
        /// exactly the property's type and passes both to the supplied factory, such as
        /// ExpressionExtensions.GreaterThan. For "gt" on an int property Age with value 30, the
        /// result is x =&gt; x.Age &gt; 30.
        /// </summary>
        private static Expression<Func<T, bool>> MakePropertyCondition<T>(
            string propertyName,
            Func<Expression, Expression, BinaryExpression> condition,
            object value)
        {
            var parameter = ExpressionExtensions.Parameter<T>();
            var property = parameter.Property(propertyName);
            var type = property.Type;
            // Converting to the property type keeps both operands of the binary expression the
            // same type; the System.Linq.Expressions comparison factories throw when operand types
            // differ and no matching operator exists.
            var parsedValue = Utils.Deserialize(value, type);
            return ExpressionExtensions.Lambda<Func<T, bool>>(
                condition(property, ExpressionExtensions.Variable(parsedValue, type)),
                parameter);
        }

        /// <summary>
        /// Builds a pattern match for string properties only; any other property type throws
        /// InvalidOperationException. The trimmed value is wrapped in % wildcards according to
        /// methodName: "ab" becomes "%ab%" for Contains, "ab%" for StartsWith and "%ab" for
        /// EndsWith, while Equals uses it unchanged as the whole pattern.
        /// </summary>
        private static Expression<Func<T, bool>> MakeStringPropertyCondition<T>(
            string propertyName,
            string methodName,
            object value)
        {
            var parameter = ExpressionExtensions.Parameter<T>();
            var property = parameter.Property(propertyName);
            var type = property.Type;
            if (type != typeof(string)) throw new InvalidOperationException(@"Type of property """ + propertyName + @""" is not a string");
            var v = (Utils.Deserialize(value, type) as string)?.Trim();
            // A blank search returns a constant-true predicate, which leaves the query unfiltered.
            if (string.IsNullOrEmpty(v)) return ExpressionExtensions.Lambda<Func<T, bool>>(ExpressionExtensions.Constant<bool>(true), parameter);
            switch (methodName)
            {
                case nameof(string.Contains):
                    v = $"%{v}%";
                    break;
                case nameof(string.StartsWith):
                    v = $"{v}%";
                    break;
                case nameof(string.EndsWith):
                    v = $"%{v}";
                    break;
                case nameof(string.Equals):
                    break;
            }

            // The match is a static call through ILikeMethodInfo with a null DbFunctions as its
            // first argument, the extension shape Entity Framework Core translates into SQL.
            return ExpressionExtensions.Lambda<Func<T, bool>>(
                Expression.Call(
                    null, 
                    ILikeMethodInfo,
                    ExpressionExtensions.Constant(null, typeof(DbFunctions)),
                    property,
                    ExpressionExtensions.Variable(v)
                ),
                parameter);
        }
    }
}
