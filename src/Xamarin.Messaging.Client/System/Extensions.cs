/*
 * Reflection helpers: Adapt compiles a wrapper that calls a parameterless delegate and converts
 * its result to another type, and IsSerializable checks an exception and its whole inner chain for
 * serialization support.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Linq;
using System.Runtime.Serialization;

namespace System
{
    public static class Extensions
    {
        public static Func<TResult> Adapt<T, TResult>(this Func<T> func)
        {
            return (Func<TResult>)(object)func.Adapt(typeof(TResult));
        }

        public static Delegate Adapt<T>(this Func<T> func, Type resultType)
        {
            Expression<Func<T>> invoke = Expression.Lambda<Func<T>>
                (Expression.Invoke(Expression.Property(Expression.Constant(new { func }), "func")));
            // Convert does the cast inside the compiled code, so an int-returning func adapted to
            // object boxes its result on every call.
            LambdaExpression adaptation = Expression.Lambda(
                                typeof(Func<>).MakeGenericType(resultType),
                                Expression.Convert(
                                    Expression.Invoke(invoke),
                                    resultType));

            Delegate adaptFunc = adaptation.Compile();
            return adaptFunc;
        }

        public static bool IsSerializable(this Exception ex)
        {
            // Recurses down InnerException, so every link in the chain needs both the Serializable
            // flag and a serialization constructor.
            return ex.GetType().IsSerializable && ex.HasSerializationConstructor() && (ex.InnerException == null || ex.InnerException.IsSerializable());
        }

        /// <summary>
        /// Releases the semaphore unless it is already at its maximum count, so a second signal is a no-op.
        /// </summary>
        public static bool TryRelease(this System.Threading.SemaphoreSlim semaphore)
        {
            try
            {
                semaphore.Release();
                return true;
            }
            catch (System.Threading.SemaphoreFullException)
            {
                return false;
            }
        }

        public static bool HasSerializationConstructor(this Exception ex)
        {
            // Accepts any constructor, public or not, with any parameter of type SerializationInfo
            // or StreamingContext, not only the exact two-parameter pair.
            return ex.GetType()
                     .GetConstructors(
                         BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                         BindingFlags.CreateInstance)
                     .Any(
                         c =>
                         c.GetParameters()
                          .Any(p => p.ParameterType == typeof(SerializationInfo) || p.ParameterType == typeof(StreamingContext)));
        }
    }
}
