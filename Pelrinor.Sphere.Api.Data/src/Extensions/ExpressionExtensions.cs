using System;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Query;

namespace Pelrinor.Sphere.Api.Data.Extensions;

/// <summary>
/// Joins the conditions of queries.
/// </summary>
public static class ExpressionExtensions
{
    /// <summary>
    /// Both conditions over one parameter: the second one's parameter is replaced by the first's.
    /// </summary>
    public static Expression<Func<T, bool>> AndAlso<T>(this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
    {
        var body = ReplacingExpressionVisitor.Replace(right.Parameters[0], left.Parameters[0], right.Body);
        return Expression.Lambda<Func<T, bool>>(Expression.AndAlso(left.Body, body), left.Parameters);
    }
}
