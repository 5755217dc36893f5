/*
 * Wraps a failed result code from a device call in an exception and builds readable text for it
 * each time Message is read. The constructor stores the unsigned code in the inherited HResult as
 * a signed int, along with the name of the call that returned it. Message casts HResult back to
 * unsigned and looks it up in a fixed table of codes. Each listed code has its own text that
 * repeats the code in hex. Codes outside the table fall through to a default that names the
 * calling method and adds a description from MobileDevice.AMDErrorString when one is available.
 */
using System;

namespace Xamarin.MacDev {
	/// <summary>
	/// The code is carried in the inherited HResult rather than in a field of its own, so code that
	/// reads Exception.HResult sees the same value; no text is built until Message is read.
	/// </summary>
	class MobileDeviceException : Exception {
		/// <summary>
		/// result is the raw unsigned code and method is the name used in the fallback text;
		/// neither is checked, so a zero code or a null method is stored as given.
		/// </summary>
		public MobileDeviceException (uint result, string method)
		{
			// Outside a checked context the cast keeps the bit pattern: 0xe8000001 (3892314113)
			// becomes the int -402653183, and the Message getter casts it back to the same
			// unsigned value.
			HResult = (int) result;
			// Stored as given, null included; only the default branch of Message reads it.
			Method = method;
		}

		/// <summary>
		/// It stays settable after construction, and since only the fallback text uses it, changing
		/// it alters Message for unlisted codes only.
		/// </summary>
		public string Method {
			get; set;
		}

		/// <summary>
		/// The text is rebuilt from HResult and Method on every read, so nothing is cached and
		/// later changes to Method show up in it.
		/// </summary>
		public override string Message {
			get {
				// The case labels are uint constants above int.MaxValue, so they can only be
				// matched against the unsigned value, not the signed HResult.
				var result = (uint) HResult;
				string msg;
				// The listed codes run from 0xe8000001 to 0xe800005a without gaps, followed by a
				// few scattered higher ones. Anything else, such as 0xe800005b, goes to the
				// default branch.
				switch (result) {
				case 0xe8000001:
					msg = "Generic application install error (error: 0xe8000001)";
					break;
				case 0xe8000002:
					msg = "Bad Header Error (error: 0xe8000002)";
					break;
				case 0xe8000003:
					msg = "No Resources Error (error: 0xe8000003)";
					break;
				case 0xe8000004:
					msg = "Read Error (error: 0xe8000004)";
					break;
				case 0xe8000005:
					msg = "Write Error (error: 0xe8000005)";
					break;
				case 0xe8000006:
					msg = "Unknown Packet Error (error: 0xe8000006)";
					break;
				case 0xe8000007:
					msg = "Invalid Argument Error (error: 0xe8000007)";
					break;
				case 0xe8000008:
					msg = "Not Found Error (error: 0xe8000008)";
					break;
				case 0xe8000009:
					msg = "Is Directory Error (error: 0xe8000009)";
					break;
				case 0xe800000a:
					msg = "Permission Error (error: 0xe800000a)";
					break;
				case 0xe800000b:
					msg = "Not Connected Error (error: 0xe800000b)";
					break;
				case 0xe800000c:
					msg = "TimeOut Error (error: 0xe800000c)";
					break;
				case 0xe800000d:
					msg = "Overrun Error (error: 0xe800000d)";
					break;
				case 0xe800000e:
					msg = "EOF Error (error: 0xe800000e)";
					break;
				case 0xe800000f:
					msg = "Unsupported Error (error: 0xe800000f)";
					break;
				case 0xe8000010:
					msg = "File Exists Error (error: 0xe8000010)";
					break;
				case 0xe8000011:
					msg = "Busy Error (error: 0xe8000011)";
					break;
				case 0xe8000012:
					msg = "Crypto Error (error: 0xe8000012)";
					break;
				case 0xe8000013:
					msg = "Invalid Response Error (error: 0xe8000013)";
					break;
				case 0xe8000014:
					msg = "Missing Key Error (error: 0xe8000014)";
					break;
				case 0xe8000015:
					msg = "Missing Value Error (error: 0xe8000015)";
					break;
				case 0xe8000016:
					msg = "Get Prohibited Error (error: 0xe8000016)";
					break;
				case 0xe8000017:
					msg = "Set Prohibited Error (error: 0xe8000017)";
					break;
				case 0xe8000018:
					msg = "Remove Prohibited Error (error: 0xe8000018)";
					break;
				case 0xe8000019:
					msg = "Immutable Value Error (error: 0xe8000019)";
					break;
				case 0xe800001a:
					msg = "Password Protected Error (error: 0xe800001a)";
					break;
				case 0xe800001b:
					msg = "Missing Host ID Error (error: 0xe800001b)";
					break;
				case 0xe800001c:
					msg = "Invalid Host ID Error (error: 0xe800001c)";
					break;
				case 0xe800001d:
					msg = "Session Active Error (error: 0xe800001d)";
					break;
				case 0xe800001e:
					msg = "Session Inactive Error (error: 0xe800001e)";
					break;
				case 0xe800001f:
					msg = "Missing Session ID Error (error: 0xe800001f)";
					break;
				case 0xe8000020:
					msg = "Invalid Session ID Error (error: 0xe8000020)";
					break;
				case 0xe8000021:
					msg = "Missing Service Error (error: 0xe8000021)";
					break;
				case 0xe8000022:
					msg = "Invalid Service Error (error: 0xe8000022)";
					break;
				case 0xe8000023:
					msg = "Invalid Checkin Error (error: 0xe8000023)";
					break;
				case 0xe8000024:
					msg = "Checkin Timeout Error (error: 0xe8000024)";
					break;
				case 0xe8000025:
					msg = "Missing Pair Record Error (error: 0xe8000025)";
					break;
				case 0xe8000026:
					msg = "Invalid Activation Record Error (error: 0xe8000026)";
					break;
				case 0xe8000027:
					msg = "Missing Activation Record Error (error: 0xe8000027)";
					break;
				case 0xe8000028:
					msg = "Wrong Droid Error (error: 0xe8000028)";
					break;
				case 0xe8000029:
					msg = "SUVerification Error (error: 0xe8000029)";
					break;
				case 0xe800002a:
					msg = "SUPatch Error (error: 0xe800002a)";
					break;
				case 0xe800002b:
					msg = "SUFirmware Error (error: 0xe800002b)";
					break;
				case 0xe800002c:
					msg = "Provisioning Profile Not Valid (error: 0xe800002c)";
					break;
				case 0xe800002d:
					msg = "Send Message Error (error: 0xe800002d)";
					break;
				case 0xe800002e:
					msg = "Receive Message Error (error: 0xe800002e)";
					break;
				case 0xe800002f:
					msg = "Missing Options Error (error: 0xe800002f)";
					break;
				case 0xe8000030:
					msg = "Missing Image Type Error (error: 0xe8000030)";
					break;
				case 0xe8000031:
					msg = "Digest Failed Error (error: 0xe8000031)";
					break;
				case 0xe8000032:
					msg = "Start Service Error (error: 0xe8000032)";
					break;
				case 0xe8000033:
					msg = "Invalid Disk Image Error (error: 0xe8000033)";
					break;
				case 0xe8000034:
					msg = "Missing Digest Error (error: 0xe8000034)";
					break;
				case 0xe8000035:
					msg = "Mux Error (error: 0xe8000035)";
					break;
				case 0xe8000036:
					msg = "Application Already Installed Error (error: 0xe8000036)";
					break;
				case 0xe8000037:
					msg = "Application Move Failed Error (error: 0xe8000037)";
					break;
				case 0xe8000038:
					msg = "Application SINF Capture Failed Error (error: 0xe8000038)";
					break;
				case 0xe8000039:
					msg = "Application Sandbox Failed Error (error: 0xe8000039)";
					break;
				case 0xe800003a:
					msg = "Application Verification Failed Error (error: 0xe800003a)";
					break;
				case 0xe800003b:
					msg = "Archive Destruction Failed Error (error: 0xe800003b)";
					break;
				case 0xe800003c:
					msg = "Bundle Verification Failed Error (error: 0xe800003c)";
					break;
				case 0xe800003d:
					msg = "Carrier Bundle Copy Failed Error (error: 0xe800003d)";
					break;
				case 0xe800003e:
					msg = "Carrier Bundle Directory Creation Failed Error (error: 0xe800003e)";
					break;
				case 0xe800003f:
					msg = "Carrier Bundle Missing Supported SI Ms Error (error: 0xe800003f)";
					break;
				case 0xe8000040:
					msg = "Comm Center Notification Failed Error (error: 0xe8000040)";
					break;
				case 0xe8000041:
					msg = "Container Creation Failed Error (error: 0xe8000041)";
					break;
				case 0xe8000042:
					msg = "Container P0wn Failed Error (error: 0xe8000042)";
					break;
				case 0xe8000043:
					msg = "Container Removal Failed Error (error: 0xe8000043)";
					break;
				case 0xe8000044:
					msg = "Embedded Profile Install Failed Error (error: 0xe8000044)";
					break;
				case 0xe8000045:
					msg = "Error Error (error: 0xe8000045)";
					break;
				case 0xe8000046:
					// Unlike most entries, this text appends a suggested remedy after the hex
					// code.
					msg = "Executable Twiddle Failed Error (error: 0xe8000046). This is usually fixed by deleting the app from the device (and then try again).";
					break;
				case 0xe8000047:
					msg = "Existence Check Failed Error (error: 0xe8000047)";
					break;
				case 0xe8000048:
					msg = "Install Map Update Failed Error (error: 0xe8000048)";
					break;
				case 0xe8000049:
					msg = "Manifest Capture Failed Error (error: 0xe8000049)";
					break;
				case 0xe800004a:
					msg = "Map Generation Failed Error (error: 0xe800004a)";
					break;
				case 0xe800004b:
					msg = "Missing Bundle Executable Error (error: 0xe800004b)";
					break;
				case 0xe800004c:
					msg = "Missing Bundle Identifier Error.   If not,  please fill a bug report on bugtracker.example and provide the full path to your .app (error: 0xe800004c)";
					break;
				case 0xe800004d:
					msg = "Missing Bundle Path Error (error: 0xe800004d)";
					break;
				case 0xe800004e:
					msg = "Missing Container Error (error: 0xe800004e)";
					break;
				case 0xe800004f:
					msg = "Notification Failed Error (error: 0xe800004f)";
					break;
				case 0xe8000050:
					msg = "Package Extraction Failed Error (error: 0xe8000050)";
					break;
				case 0xe8000051:
					msg = "Package Inspection Failed Error (error: 0xe8000051)";
					break;
				case 0xe8000052:
					msg = "Package Move Failed Error (error: 0xe8000052)";
					break;
				case 0xe8000053:
					msg = "Path Conversion Failed Error (error: 0xe8000053)";
					break;
				case 0xe8000054:
					msg = "Restore Container Failed Error (error: 0xe8000054)";
					break;
				case 0xe8000055:
					msg = "Seatbelt Profile Removal Failed Error (error: 0xe8000055)";
					break;
				case 0xe8000056:
					msg = "Stage Creation Failed Error (error: 0xe8000056)";
					break;
				case 0xe8000057:
					msg = "Symlink Failed Error (error: 0xe8000057)";
					break;
				case 0xe8000058:
					msg = "iTunes Artwork Capture Failed Error (error: 0xe8000058)";
					break;
				case 0xe8000059:
					msg = "iTunes Metadata Capture Failed Error (error: 0xe8000059)";
					break;
				case 0xe800005a:
					msg = "Already Archived Error (error: 0xe800005a)";
					break;
				case 0xe8000065:
					// This entry also carries a symbolic name after the hex code.
					msg = "Failed to communicate with the device. Please ensure the cable is properly connected, and try rebooting the device (error: 0xe8000065 kAMDMuxConnectError)";
					break;
				case 0xe800007e:
					msg = "The 'MinimumOSVersion' inside Info.plist does not include the device version (error: 0xe800007e)";
					break;
				case 0xe8000080:
					msg = "The code was compiled for a different kind of device that the one connected (iPad vs iPhone for example, error: 0xe8000080)";
					break;
				case 0xe8000083:
					msg = "Prohibited By Supervision (error: 0xe8000083)";
					break;
				case 0xe8000084:
					msg = "Device is invalid (0xe8000084)";
					break;
				// These three codes sit apart from the 0xe80000xx run, and all of them point at
				// signing or provisioning setup.
				case 0xe8008015:
					msg = "Your application failed code-signing checks.  Check your certificates, provisioning profiles, and bundle ids.   Probably your device is not part of the selected provisioning profile (error: 0xe8008015)";
					break;
				case 0xe8008016:
					msg = "Your code signing/provisioning profiles are not correctly configured.   Probably you have an entitlement not supported by your current provisioning profile, check the iOS Device Log for details (error: 0xe8008016)";
					break;
				case 0xe8008018:
					msg = "Your application failed code-signing checks. Check your certificates, provisioning profiles, and bundle ids (error: 0xe8008018)";
					break;
				// This branch is reached for every code not matched above, including zero and
				// codes from other ranges.
				default:
					// The lookup is a call into MobileDevice, and any exception it throws drops to
					// the plainer format in the catch. Message therefore still returns text.
					try {
						// HResult is cast back to uint because the lookup takes the unsigned code.
						var amdErrString = MobileDevice.AMDErrorString ((uint) HResult);
						// A null or empty description is left as it is, and string.Format writes
						// null as nothing, so the text then ends right after the hex code.
						// Otherwise the description is wrapped in parentheses with a leading
						// space.
						if (!string.IsNullOrEmpty (amdErrString))
							amdErrString = " (" + amdErrString + ")";
						// The x format on the signed HResult prints its two's-complement bits. For
						// example, 0xe800005b is stored as -402653093, and with Method "Connect"
						// it still renders as "Connect returned: 0xe800005b" plus any description.
						// A null Method leaves the text starting at " returned:".
						msg = string.Format ("{0} returned: 0x{1:x}{2}", Method, HResult, amdErrString);
					} catch {
						// This is the same text as the normal path without the description, so the
						// method and code are still reported when the lookup throws.
						msg = string.Format ("{0} returned: 0x{1:x}", Method, HResult);
					}
					break;
				}
				return msg;
			}
		}
	}
}
