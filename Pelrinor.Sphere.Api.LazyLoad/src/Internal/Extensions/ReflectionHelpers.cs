using System;
using System.Linq;
using System.Reflection;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.LazyLoad.Internal.Extensions
{
    internal static class ReflectionHelpers
    {
        /// <summary>
        /// EF.Functions.ILike(string, string) of the PostgreSQL provider
        /// </summary>
        public static readonly MethodInfo ILikeMethodInfo = typeof(NpgsqlDbFunctionsExtensions)
            .GetMethod(nameof(NpgsqlDbFunctionsExtensions.ILike), new[] { typeof(DbFunctions), typeof(string), typeof(string) })!;

        /// <summary>
        /// Generic method closed over typeArguments, chosen by name, parameter count and generic
        /// argument count
        /// </summary>
        public static MethodInfo GetGenericMethod(this Type type, string name, int parametersCount, Type[] typeArguments)
            => type.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Single(x => x.Name == name && x.IsGenericMethodDefinition
                             && x.GetGenericArguments().Length == typeArguments.Length
                             && x.GetParameters().Length == parametersCount)
                .MakeGenericMethod(typeArguments);
    }
}
