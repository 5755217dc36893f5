/*
 * Argument checks that throw ArgumentNullException or ArgumentException, naming the parameter from
 * a lambda such as () => value instead of a string literal; the name is only read when a check
 * fails.
 */
using System;
using System.Linq.Expressions;

[System.Diagnostics.DebuggerStepThrough]
internal static class Guard
{
    public static void NotNull<T>(Expression<Func<T>> reference, T value)
    {
        // Casting to object lets T stay unconstrained; for a non-nullable value type this check
        // never throws.
        if ((object) value == null)
            throw new ArgumentNullException(GetParameterName(reference), "Parameter cannot be null.");
    }

    public static void NotNullOrEmpty (Expression<Func<string>> reference, string value)
    {
        NotNull (reference, value);

        if (value.Length == 0)
            throw new ArgumentException ("Parameter cannot be empty.", GetParameterName (reference));
    }

    public static void IsValid <T>(Expression<Func<T>> reference, T value, Func<T, bool> validate, string message)
    {
        if (!validate (value))
            throw new ArgumentException (message, GetParameterName (reference));
    }

    public static void IsValid <T>(Expression<Func<T>> reference, T value, Func<T, bool> validate, string format, params object[] args)
    {
        if (!validate (value))
            throw new ArgumentException (string.Format (format, args), GetParameterName (reference));
    }

    /// <summary>
    /// Expects the lambda body to be a bare member access, such as a captured parameter; any other
    /// body shape fails one of these casts.
    /// </summary>
    static string GetParameterName (Expression reference)
    {
        var lambda = (LambdaExpression)reference;
        var member = (MemberExpression)lambda.Body;

        return member.Member.Name;
    }
}
