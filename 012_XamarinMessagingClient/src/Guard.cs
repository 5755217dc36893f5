/*
 * Argument checks that throw `ArgumentNullException` or `ArgumentException` naming the bad
 * parameter. Each check takes a lambda such as `() => port` only to read that name, and a separate
 * value to test.
 */
using System;
using System.Diagnostics;
using System.Linq.Expressions;

[DebuggerStepThrough]
internal static class Guard
{
    public static void NotNull<T>(Expression<Func<T>> reference, T value)
    {
        if (value == null)
        {
            throw new ArgumentNullException(GetParameterName(reference), "Parameter cannot be null.");
        }
    }

    public static void NotNullOrEmpty(Expression<Func<string>> reference, string value)
    {
        // The null check runs first, so the `Length` test below never sees null; null gives
        // `ArgumentNullException` and "" gives `ArgumentException`.
        NotNull(reference, value);

        if (value.Length == 0)
        {
            throw new ArgumentException("Parameter cannot be empty.", GetParameterName(reference));
        }
    }

    public static void IsValid<T>(Expression<Func<T>> reference, T value, Func<T, bool> validate, string message)
    {
        if (!validate(value))
        {
            throw new ArgumentException(message, GetParameterName(reference));
        }
    }

    /// <summary>
    /// The message is formatted only when validation fails, so passing checks do no formatting.
    /// </summary>
    public static void IsValid<T>(Expression<Func<T>> reference, T value, Func<T, bool> validate, string format, params object[] args)
    {
        if (!validate(value))
        {
            throw new ArgumentException(string.Format(format, args), GetParameterName(reference));
        }
    }

    /// <summary>
    /// The lambda body must be a member access; for `() =&gt; port` the member name "port" is
    /// returned.
    /// </summary>
    private static string GetParameterName(Expression reference)
    {
        var lambda = reference as LambdaExpression;
        var membership = lambda.Body as MemberExpression;
        return membership.Member.Name;
    }
}
