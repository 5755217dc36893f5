/*
 * Extension helpers: one converts an NSDictionary into a .NET dictionary keyed by string. The Dump
 * overloads print arrays, dictionaries and objects to the console with space indentation, and each
 * handles null. The "indent" overloads take a ready-made prefix string. The "property, indent"
 * overloads take a label and a column count, print a header line, and indent the body four spaces
 * further. Multi-line text from ToString goes through IndentMultiline, so each line keeps the
 * prefix.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Foundation;
using ObjCRuntime;

namespace Xamarin.MacDev {
	public static class Extensions {
		/// <summary>
		/// Keys become their ToString text, and values are cast to T, so a value of another type
		/// throws InvalidCastException. Two keys with the same text make Add throw.
		/// </summary>
		public static Dictionary<string, T> ToStringDictionary<T> (this NSDictionary dictionary) where T : NSObject
		{
			var result = new Dictionary<string, T> (dictionary.Count ());
			foreach (var key in dictionary.Keys) {
				var value = dictionary [key];
				result.Add (key.ToString (), (T) value);
			}
			return result;
		}

		public static void Dump (object [] array, string property, int indent)
		{
			if (array == null) {
				Console.WriteLine ("{0}{1}: null", new string (' ', indent), property);
			} else {
				Console.WriteLine ("{0}{1} ({2}):", new string (' ', indent), property, array.Length);
				indent += 4;
				for (int i = 0; i < array.Length; i++)
					Console.WriteLine ("{0}#{1}: {2}", new string (' ', indent), i + 1, array [i]);
			}
		}

		public static void Dump (IDumpable [] array, string property, int indent)
		{
			if (array == null) {
				Console.Write ("{0}{1}: null", new string (' ', indent), property);
			} else {
				Console.WriteLine ("{0}{1} ({2}):", new string (' ', indent), property, array.Length);
				indent += 4;
				for (int i = 0; i < array.Length; i++) {
					Console.WriteLine ("{0}#{1}:", new string (' ', indent), i + 1);
					array [i].Dump (new string (' ', indent + 4));
				}
			}
		}

		public static void Dump (this NSArray obj, string indent)
		{
			if (obj == null)
				return;
			IndentMultiline (indent, obj.ToString ());
		}

		public static void Dump (this NSArray obj, string property, int indent)
		{
			if (obj == null) {
				Console.WriteLine ("{0}{1}: null", new string (' ', indent), property);
			} else {
				// The type shown in the header is the managed type of the first element, or "?"
				// for an empty array.
				Console.WriteLine ("{0}{1} (array of {2} {3} instances):", new string (' ', indent), property, obj.Count, obj.Count > 0 ? Runtime.GetNSObject (obj.ValueAt (0)).GetType ().FullName : "?");
				IndentMultiline (new string (' ', indent + 4), obj.ToString ());
			}
		}

		public static void Dump (this NSDictionary obj, string indent)
		{
			if (obj == null)
				return;
			IndentMultiline (indent, obj.ToString ());
		}

		public static void Dump (this System.Collections.IDictionary obj, string property, int indent)
		{
			if (obj == null) {
				Console.WriteLine ("{0}{1}: null", new string (' ', indent), property);
			} else {
				Console.WriteLine ("{0}{1} ({2}):", new string (' ', indent), property, obj.Count);
				foreach (System.Collections.DictionaryEntry entry in obj) {
					Console.WriteLine ("{0}{1} = {2}", new string (' ', indent + 4), entry.Key, entry.Value);
				}
			}
		}

		public static void Dump (this NSDictionary obj, string property, int indent)
		{
			if (obj == null) {
				Console.WriteLine ("{0}{1}: null", new string (' ', indent), property);
			} else {
				Console.WriteLine ("{0}{1} ({2}):", new string (' ', indent), property, obj.Count);
				IndentMultiline (new string (' ', indent + 4), obj.ToString ());
			}
		}

		public static void Dump (this NSObject obj, string indent)
		{
			if (obj == null)
				return;
			Console.WriteLine ("Dumping NSObject = {0}", obj.GetType ().FullName);
			IndentMultiline (indent, obj.ToString ());
		}

		public static void Dump (this NSObject obj, string property, int indent)
		{
			if (obj == null) {
				Console.WriteLine ("{0}{1}: null", new string (' ', indent), property);
			} else {
				Console.WriteLine ("{0}{1} [{2}]", new string (' ', indent), property, obj.GetType ().FullName);
				IndentMultiline (new string (' ', indent + 4), obj.ToString ());
			}
		}

		/// <summary>
		/// The prefix is written before the first line and inserted after every newline. For
		/// example, prefix "  " and "a\nb" print "  a" and "  b".
		/// </summary>
		static void IndentMultiline (string indent, string msg)
		{
			Console.Write (indent);
			Console.WriteLine (msg.Replace ("\n", "\n" + indent));
		}
	}
}
