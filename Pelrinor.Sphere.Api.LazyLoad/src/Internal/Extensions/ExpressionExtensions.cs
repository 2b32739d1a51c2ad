/*
 * Builds System.Linq.Expressions nodes for lazy-load filters and sorts: a parameter named x,
 * dotted property paths, typed constants, holder-backed variables, method calls and comparison or
 * logical nodes. Every comparison goes through Binary. When exactly one operand is the nullable
 * form of the other's type, Binary converts the other operand so the pair matches. The resulting
 * body is then wrapped by one of the Lambda overloads with the same parameter.
 */
using System;
using System.Linq.Expressions;

namespace Pelrinor.Sphere.Api.LazyLoad.Internal.Extensions
{
    /// <summary>
    /// Short forms of Expression factory calls for building filter and sort lambdas
    /// </summary>
    internal static class ExpressionExtensions
    {
        /// <summary>
        /// Holder whose member access EF Core turns into a query parameter instead of inlined text
        /// </summary>
        private class ValueHolder<T>
        {
            /// <summary>
            /// Public field by design: Variable reads it with Expression.Field by the literal name
            /// "Value", so renaming it breaks every variable node.
            /// </summary>
            public T Value;

            public ValueHolder(T value)
            {
                Value = value;
            }
        }

        /// <summary>
        /// Every call makes a new parameter, all named x; a body and its lambda must share the same
        /// instance.
        /// </summary>
        public static ParameterExpression Parameter<T>() => Expression.Parameter(typeof(T), "x");

        /// <summary>
        /// A dotted name ("Author.Name") walks nested properties.
        /// </summary>
        public static MemberExpression Property(this Expression expression, string propertyName)
        {
            // The loop starts from null so the first segment applies to the given expression. For
            // "Author.Name" it builds x.Author, then x.Author.Name. An unknown segment makes
            // Expression.Property throw ArgumentException.
            MemberExpression result = null;
            foreach (var name in propertyName.Split('.'))
                result = Expression.Property((Expression)result ?? expression, name);
            return result;
        }

        public static LambdaExpression Lambda(Expression body, ParameterExpression parameter) => Expression.Lambda(body, parameter);

        public static Expression<TDelegate> Lambda<TDelegate>(Expression body, ParameterExpression parameter) => Expression.Lambda<TDelegate>(body, parameter);

        /// <summary>
        /// Passing typeof(T) keeps the declared type, so a null string constant is typed string
        /// rather than object.
        /// </summary>
        public static ConstantExpression Constant<T>(T value) => Expression.Constant(value, typeof(T));

        public static ConstantExpression Constant(object value, Type type) => Expression.Constant(value, type);

        public static Expression Variable<T>(T value) => Variable(value, typeof(T));

        /// <summary>
        /// value must be assignable to type, otherwise CreateInstance finds no matching ValueHolder
        /// constructor and throws.
        /// </summary>
        public static Expression Variable(object value, Type type)
        {
            var holder = Activator.CreateInstance(typeof(ValueHolder<>).MakeGenericType(type), value);
            // Each call creates its own holder, so every variable node reads its own value at
            // query time.
            return Expression.Field(Expression.Constant(holder), "Value");
        }

        /// <summary>
        /// Only a public instance method with no parameters matches; if none exists,
        /// Expression.Call receives null and throws.
        /// </summary>
        public static MethodCallExpression Method(this Expression expression, string methodName)
            => Expression.Call(expression, expression.Type.GetMethod(methodName, Type.EmptyTypes)!);

        /// <summary>
        /// A null instance makes this a static call, as needed for methods such as
        /// EF.Functions.ILike.
        /// </summary>
        public static MethodCallExpression CallStatic(System.Reflection.MethodInfo method, params Expression[] arguments)
            => Expression.Call(null, method, arguments);

        public static UnaryExpression Not(Expression expression) => Expression.Not(expression);

        public static BinaryExpression Equal(this Expression left, Expression right) => Binary(Expression.Equal, left, right);

        public static BinaryExpression NotEqual(this Expression left, Expression right) => Binary(Expression.NotEqual, left, right);

        public static BinaryExpression GreaterThan(this Expression left, Expression right) => Binary(Expression.GreaterThan, left, right);

        public static BinaryExpression GreaterThanOrEqual(this Expression left, Expression right) => Binary(Expression.GreaterThanOrEqual, left, right);

        public static BinaryExpression LessThan(this Expression left, Expression right) => Binary(Expression.LessThan, left, right);

        public static BinaryExpression LessThanOrEqual(this Expression left, Expression right) => Binary(Expression.LessThanOrEqual, left, right);

        /// <summary>
        /// AndAlso and OrElse short-circuit and are not routed through Binary, so both sides must
        /// already be bool.
        /// </summary>
        public static BinaryExpression And(this Expression left, Expression right) => Expression.AndAlso(left, right);

        public static BinaryExpression Or(this Expression left, Expression right) => Expression.OrElse(left, right);

        /// <summary>
        /// A nullable operand lifts the other one, so double? compares with double.
        /// </summary>
        private static BinaryExpression Binary(Func<Expression, Expression, BinaryExpression> make, Expression left, Expression right)
        {
            // Example: left double?, right double; the underlying type of double? is double, so
            // right becomes Convert(right, double?). Types that differ in any other way are left
            // alone, and make then throws InvalidOperationException.
            if (left.Type != right.Type && Nullable.GetUnderlyingType(left.Type) == right.Type)
                right = Expression.Convert(right, left.Type);
            else if (left.Type != right.Type && Nullable.GetUnderlyingType(right.Type) == left.Type)
                left = Expression.Convert(left, right.Type);
            return make(left, right);
        }
    }
}
