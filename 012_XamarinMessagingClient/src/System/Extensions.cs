/*
 * Two kinds of helpers. One wraps a parameterless delegate so that its result is cast to another
 * type. The other decides whether an exception, together with its chain of inner exceptions, looks
 * serializable.
 */
namespace System
{
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;
    using System.Runtime.Serialization;

    public static class Extensions
    {
        public static Func<TResult> Adapt<T, TResult>(this Func<T> func)
        {
            return (Func<TResult>)func.Adapt(typeof(TResult));
        }

        public static Delegate Adapt<T>(this Func<T> func, Type resultType)
        {
            // Wrapping `func` in an expression lets the tree call it; the compiled delegate
            // invokes the original on every call rather than caching its result.
            Expression<Func<T>> invokeFunc = () => func();

            var funcType = typeof(Func<>)
                .MakeGenericType(resultType);

            // The lambda body is then: "return (resultType)func();"
            var convert = Expression.Convert(Expression.Invoke(invokeFunc), resultType);

            // Compiling happens on each `Adapt` call. Example: a `Func<int>` adapted to `object`
            // returns a boxed int each time it runs.
            var adapted = Expression.Lambda(funcType, convert).Compile();
            return adapted;
        }

        public static bool IsSerializable(this Exception ex)
        {
            // Recursion walks the `InnerException` chain and stops at the first null; one failing
            // link makes the whole result false.
            return ex.GetType().IsSerializable && ex.HasSerializationConstructor() && (ex.InnerException == null || ex.InnerException.IsSerializable());
        }

        public static bool HasSerializationConstructor(this Exception ex)
        {
            // Any constructor, public or not, with a `SerializationInfo` or `StreamingContext`
            // parameter counts.
            return ex.GetType().GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.CreateInstance)
                .Any(c => c.GetParameters().Any(p => p.ParameterType == typeof(SerializationInfo) || p.ParameterType == typeof(StreamingContext)));
        }
    }
}
