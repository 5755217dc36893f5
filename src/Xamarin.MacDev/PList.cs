/*
 * Property-list values as the MacDev files read them: PDictionary, PArray and the value types
 * PString, PNumber, PBoolean, PDate and PData. Reading and writing of the XML and binary formats
 * is handed on to plist-cil (Claunia.PropertyList).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Claunia.PropertyList;

namespace Xamarin.MacDev {
	public enum PObjectType {
		Dictionary,
		Array,
		String,
		Number,
		Boolean,
		Date,
		Data,
	}

	/// <summary>
	/// Each value type converts itself to plist-cil's NSObject, and FromNSObject converts back.
	/// Writing, copying and parsing all pass through that form.
	/// </summary>
	public abstract class PObject {
		internal abstract NSObject ToNSObject ();

		public abstract PObjectType Type { get; }

		/// <summary>A deep copy, made through the property-list form.</summary>
		public PObject Clone () => FromNSObject (ToNSObject ());

		public string ToXml () => ToNSObject ().ToXmlPropertyList ();

		public static PObject FromStream (Stream stream) => FromNSObject (PropertyListParser.Parse (stream));

		/// <summary>
		/// The NSNumber boolean case must come before the general number case, because plist-cil
		/// keeps booleans in NSNumber too. Every other number is stored as an int taken from ToInt.
		/// Any other kind of value, null included, becomes a PString of its ToString, which holds
		/// null for a null value.
		/// </summary>
		internal static PObject FromNSObject (NSObject value)
		{
			switch (value) {
			case NSDictionary dict:
				var result = new PDictionary ();
				foreach (var pair in dict)
					result.Add (pair.Key, FromNSObject (pair.Value));
				return result;
			case NSArray array:
				return new PArray (array.Select (FromNSObject));
			case NSString s:
				return new PString (s.Content);
			case NSNumber n when n.isBoolean ():
				return new PBoolean (n.ToBool ());
			case NSNumber n:
				return new PNumber (n.ToInt ());
			case NSDate d:
				return new PDate (d.Date);
			case NSData data:
				return new PData (data.Bytes);
			default:
				return new PString (value?.ToString ());
			}
		}

		/// <summary>
		/// With binary set, BinaryPropertyListWriter writes the binary format. Otherwise the result
		/// is the UTF-8 bytes of the XML text.
		/// </summary>
		public byte[] ToByteArray (bool binary)
		{
			var value = ToNSObject ();
			if (binary)
				return BinaryPropertyListWriter.WriteToArray (value);
			return System.Text.Encoding.UTF8.GetBytes (ToXml ());
		}
	}

	/// <summary>
	/// Value can be replaced after construction. ToString gives null when Value is null.
	/// </summary>
	public abstract class PValueObject<T> : PObject {
		protected PValueObject (T value)
		{
			Value = value;
		}

		public T Value { get; set; }

		public override string ToString ()
		{
			return Value?.ToString ();
		}
	}

	public class PString : PValueObject<string> {
		public override PObjectType Type => PObjectType.String;
		public PString (string value) : base (value) { }
		internal override NSObject ToNSObject () => new NSString (Value);
	}

	public class PNumber : PValueObject<int> {
		public override PObjectType Type => PObjectType.Number;
		public PNumber (int value) : base (value) { }
		internal override NSObject ToNSObject () => new NSNumber (Value);
	}

	public class PBoolean : PValueObject<bool> {
		public override PObjectType Type => PObjectType.Boolean;
		public PBoolean (bool value) : base (value) { }
		/// <summary>
		/// A PBoolean is written as a boolean NSNumber, which FromNSObject's isBoolean case reads
		/// back as a PBoolean.
		/// </summary>
		internal override NSObject ToNSObject () => new NSNumber (Value);
	}

	public class PDate : PValueObject<DateTime> {
		public override PObjectType Type => PObjectType.Date;
		public PDate (DateTime value) : base (value) { }
		internal override NSObject ToNSObject () => new NSDate (Value);
	}

	public class PData : PValueObject<byte[]> {
		public override PObjectType Type => PObjectType.Data;
		public PData (byte[] value) : base (value) { }
		internal override NSObject ToNSObject () => new NSData (Value);
	}

	public class PArray : PObject, IEnumerable<PObject> {
		readonly List<PObject> items;

		public override PObjectType Type => PObjectType.Array;

		/// <summary>
		/// The items are copied into a list of the array's own, and a null sequence gives an empty
		/// array.
		/// </summary>
		public PArray (IEnumerable<PObject> items = null)
		{
			this.items = new List<PObject> (items ?? Enumerable.Empty<PObject> ());
		}

		public void Add (PObject value) => items.Add (value);

		/// <summary>
		/// Only PString items are kept, so an array holding "a", 1 and "b" gives the strings "a"
		/// and "b".
		/// </summary>
		public string[] ToStringArray () => items.OfType<PString> ().Select (s => s.Value).ToArray ();

		public IEnumerator<PObject> GetEnumerator () => items.GetEnumerator ();

		IEnumerator IEnumerable.GetEnumerator () => GetEnumerator ();

		internal override NSObject ToNSObject ()
		{
			var array = new NSArray (items.Count);
			foreach (var item in items)
				array.Add (item.ToNSObject ());
			return array;
		}
	}

	public class PDictionary : PObject, IEnumerable<KeyValuePair<string, PObject>> {
		readonly Dictionary<string, PObject> items = new Dictionary<string, PObject> ();

		public override PObjectType Type => PObjectType.Dictionary;

		/// <summary>
		/// Keys are unique: Dictionary.Add throws on a key that is already present.
		/// </summary>
		public void Add (string key, PObject value) => items.Add (key, value);

		/// <summary>Finds the value of the key when it is of the asked type.</summary>
		public bool TryGetValue<T> (string key, out T value) where T : PObject
		{
			PObject item;
			// A missing key and a value of another type both give null and false. For example,
			// asking for a PArray under a key that holds a PNumber fails.
			value = items.TryGetValue (key, out item) ? item as T : null;
			return value != null;
		}

		public PString GetString (string key)
		{
			PString value;
			TryGetValue (key, out value);
			return value;
		}

		public string GetCFBundleIdentifier () => GetString ("CFBundleIdentifier")?.Value;

		public string GetCFBundleExecutable () => GetString ("CFBundleExecutable")?.Value;

		/// <summary>Reads UIDeviceFamily (1 iPhone, 2 iPad, 3 TV, 4 Watch); none means iPhone.</summary>
		public AppleDeviceFamily GetUIDeviceFamily ()
		{
			PArray array;
			PNumber number;
			// UIDeviceFamily may be an array or a single number. When it is absent, or has another
			// type such as a lone string, it counts as the list [1], which means iPhone.
			IEnumerable<PObject> values = TryGetValue ("UIDeviceFamily", out array) ? array
				: TryGetValue ("UIDeviceFamily", out number) ? new PObject[] { number }
				: new PObject[] { new PNumber (1) };
			var family = default (AppleDeviceFamily);
			foreach (var value in values) {
				int n;
				if (value is PNumber pn)
					n = pn.Value;
				else if (!(value is PString ps) || !int.TryParse (ps.Value, out n))
					continue;
				// The number N sets the flag 1 << (N - 1). For example, [1, 2] gives iPhone |
				// iPad, which is 3, and the string "2" inside an array gives iPad. Values outside
				// 1 to 4 and non-numeric strings are skipped, so a list holding only such values
				// gives no flag at all.
				if (n >= 1 && n <= 4)
					family |= (AppleDeviceFamily) (1 << (n - 1));
			}
			return family;
		}

		public static PDictionary FromFile (string path)
		{
			return FromByteArray (File.ReadAllBytes (path));
		}

		public static PDictionary FromByteArray (byte[] data)
		{
			// The root must be a dictionary, otherwise a FormatException is thrown.
			// PropertyListParser reads the data in whichever format it is written.
			return FromNSObject (PropertyListParser.Parse (data)) as PDictionary
				?? throw new FormatException ("The property list is not a dictionary.");
		}

		public IEnumerator<KeyValuePair<string, PObject>> GetEnumerator () => items.GetEnumerator ();

		IEnumerator IEnumerable.GetEnumerator () => GetEnumerator ();

		internal override NSObject ToNSObject ()
		{
			var dict = new NSDictionary ();
			foreach (var pair in items)
				dict.Add (pair.Key, pair.Value.ToNSObject ());
			return dict;
		}
	}
}
