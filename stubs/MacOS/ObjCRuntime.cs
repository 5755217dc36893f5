// Stand-in for the Objective-C runtime bindings of macOS (ObjCRuntime; the macOS host is not
// rebuilt): the attributes that name the Objective-C selector of a member and the class of a type.
using System;

namespace ObjCRuntime {
	[AttributeUsage (AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Constructor)]
	public class ExportAttribute : Attribute {
		public ExportAttribute (string selector)
		{
			Selector = selector;
		}

		public string Selector { get; }
		public bool IsVariadic { get; set; }
	}

	[AttributeUsage (AttributeTargets.Class | AttributeTargets.Interface)]
	public class RegisterAttribute : Attribute {
		public RegisterAttribute (string name, bool isWrapper)
		{
			Name = name;
			IsWrapper = isWrapper;
		}

		public string Name { get; }
		public bool IsWrapper { get; }
	}
}
