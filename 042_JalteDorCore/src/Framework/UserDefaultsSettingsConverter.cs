/*
 * Translates settings values between .NET types and Foundation objects: ints become nint, bools,
 * floats and strings pass through unchanged, string arrays become an NSArray of NSString, and a
 * list of string arrays becomes a nested NSMutableArray. ConvertBack reverses each mapping by
 * testing typeof(T) in turn. Array reads that meet null or throw are logged and yield empty
 * results. Any other type throws NotImplementedException carrying the type name.
 */
using System;
using System.Collections.Generic;
using Foundation;

namespace JalteDor.Core.Framework
{
    public class UserDefaultsSettingsConverter : ISettingsConverter
    {
        public T ConvertBack<T>(object value)
        {
            var tType = typeof(T);

            // Stored integers come back as a boxed nint, so it is unboxed as nint first and then
            // narrowed; unboxing straight to int would throw InvalidCastException.
            if (tType == typeof(int))
                return (T)(object)((int)(nint)value);

            if (tType == typeof(bool))
                return (T)(object)((bool)value);

            if (tType == typeof(float))
                return (T)(object)((float)value);

            if (tType == typeof(string))
                return (T)(object)((string)value);

            if (tType == typeof(string[]))
            {
                try
                {
                    var nsArray = (NSArray)value;
                    // Casting a null value to NSArray yields null, so a missing setting gives an
                    // empty array instead of an exception.
                    if (nsArray == null)
                        return (T)(object)new string[0];

                    var values = new string[nsArray.Count];
                    // Any exception while reading elements is caught below, and the strings read
                    // so far are dropped in favour of an empty array.
                    for (nuint i = 0; i < nsArray.Count; ++i)
                        values[(int)i] = nsArray.GetItem<NSString>(i).ToString();

                    return (T)(object)values;
                }
                catch (Exception ex)
                {
                    LoggingService.LogError(this, ex.Message);
                    return (T)(object)new string[0];
                }
            }

            if (tType == typeof(List<string[]>))
            {
                var values = new List<string[]>();
                try
                {
                    var nsArray = (NSArray)value;
                    if (nsArray == null || nsArray.Count == 0)
                        return (T)(object)values;

                    for (nuint i = 0; i < nsArray.Count; ++i)
                    {
                        var nsArray1 = nsArray.GetItem<NSArray>(i);
                        // Null inner items are skipped, so the list can hold fewer rows than the
                        // stored array.
                        if (nsArray1 != null)
                        {
                            var values1 = new string[nsArray1.Count];
                            for (nuint j = 0; j < nsArray1.Count; ++j)
                                values1[(int)j] = nsArray1.GetItem<NSString>(j).ToString();

                            values.Add(values1);
                        }
                    }

                    return (T)(object)values;
                }
                catch (Exception ex)
                {
                    // The list is created outside the try, so rows added before the failure are
                    // kept; if the third row fails, the first two are returned.
                    LoggingService.LogError(this, ex.Message);
                    return (T)(object)values;
                }
            }

            throw new NotImplementedException(tType.ToString());
        }

        public object Convert<T>(T value)
        {
            var tType = typeof(T);

            // Stored as nint, the same form the int branch of ConvertBack unboxes.
            if (tType == typeof(int))
                return (nint)(int)(object)value;

            if (tType == typeof(bool) ||
                tType == typeof(float) ||
                tType == typeof(string))
                return value;

            if (tType == typeof(string[]))
                return NSArray.FromStrings((string[])(object)value);

            // Builds an array of arrays of NSString, the shape the List<string[]> branch of
            // ConvertBack reads back.
            if (tType == typeof(List<string[]>))
            {
                var values = (List<string[]>)(object)value;
                var nsMutableArray = new NSMutableArray();
                foreach (var value1 in values)
                {
                    var nsStringMutableArray = new NSMutableArray();
                    foreach (var value2 in value1)
                        nsStringMutableArray.Add(new NSString(value2));

                    nsMutableArray.Add(nsStringMutableArray);
                }

                return nsMutableArray;
            }

            throw new NotImplementedException(tType.ToString());
        }
    }
}
