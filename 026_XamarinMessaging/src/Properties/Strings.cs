/*
 * Generated, typed access to the assembly's localized resource strings. Each nested static class
 * mirrors the part of a resource name before an underscore, and each member reads one entry:
 * Strings.ByteExtensions.InvalidBitPosition returns Resources.ByteExtensions_InvalidBitPosition.
 * Entries without placeholders are properties. Entries with one placeholder become methods that
 * take one argument and format the text.
 */
namespace Xamarin.Messaging.Properties
{
	/// <summary>
	///   Provides access to the localized resources with compile-time type checking.
	/// </summary>
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
	[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
	[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
	static class Strings {
		
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
		public static class ByteExtensions {
	
			/// <summary>
			/// Nothing is cached here: every get reads Resources again.
			/// </summary>
			public static string InvalidBitPosition {
				get {
					return global::Xamarin.Messaging.Properties.Resources.ByteExtensions_InvalidBitPosition;
				}
			}

			public static string InvalidByteIndex {
				get {
					return global::Xamarin.Messaging.Properties.Resources.ByteExtensions_InvalidByteIndex;
				}
			}
		}
		
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
		public static class MessagingConstants {
	
			/// <summary>
			/// A null format provider makes string.Format use the current culture. The single
			/// argument can fill only index 0, so resource text that refers to {1} would throw
			/// FormatException.
			/// </summary>
			public static string LastWillMessage(object arg0) {
				object[] objArray1 = new object[] {
						arg0};
				return string.Format(null, global::Xamarin.Messaging.Properties.Resources.MessagingConstants_LastWillMessage, objArray1);
			}
		}
		
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
		public static class ProcessExtensions {
	
			public static string AlreadyRunning {
				get {
					return global::Xamarin.Messaging.Properties.Resources.ProcessExtensions_AlreadyRunning;
				}
			}
		}
		
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
		public static class ReceiverNotFoundException {
	
			/// <summary>
			/// Formats the same resource entry that the exception's one-argument constructor
			/// formats directly through Resources.
			/// </summary>
			public static string Message(object arg0) {
				object[] objArray1 = new object[] {
						arg0};
				return string.Format(null, global::Xamarin.Messaging.Properties.Resources.ReceiverNotFoundException_Message, objArray1);
			}
		}
		
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
		public static class MessageTypeExtensions {
			
			/// <summary>
			/// Nesting goes two levels deep here, one underscore per level: TopicName.NotSpecified
			/// reads Resources.MessageTypeExtensions_TopicName_NotSpecified.
			/// </summary>
			[global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
			[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
			[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
			public static class TopicName {
		
				public static string NotSpecified(object arg0) {
					object[] objArray1 = new object[] {
							arg0};
					return string.Format(null, global::Xamarin.Messaging.Properties.Resources.MessageTypeExtensions_TopicName_NotSpecified, objArray1);
				}
			}
			
			[global::System.CodeDom.Compiler.GeneratedCodeAttribute("TypedResx", "1.0.0.0")]
			[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
			[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
			public static class Topic {
		
				/// <summary>
				/// Separate from TopicName.NotSpecified above: it reads its own resource entry,
				/// though both take one argument the same way.
				/// </summary>
				public static string NotSpecified(object arg0) {
					object[] objArray1 = new object[] {
							arg0};
					return string.Format(null, global::Xamarin.Messaging.Properties.Resources.MessageTypeExtensions_Topic_NotSpecified, objArray1);
				}
			}
		}
	}
}
