/*
 * Holds the two-step sign-in response after Newtonsoft.Json reads it. Each JsonProperty name fixes
 * the JSON key for its property, so renaming a C# property does not change the key it reads.
 * TwoStepInfo nests one SecurityCode, a single TrustedPhoneNumber and a sequence of them. None of
 * the classes has logic: each property reads or writes a private backing field. Keys missing from
 * the JSON keep their defaults: null for strings, objects and the sequence, false for flags, zero
 * for numbers and DateTime.MinValue for dates.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

using Newtonsoft.Json;

namespace Xamarin.MacDev
{
	public class TwoStepInfo
	{
		/// <summary>
		/// Backing fields are hidden from the debugger so each value shows once, under its
		/// property.
		/// </summary>
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		string authenticationType;
		[JsonProperty ("authenticationType")]
		public string AuthenticationType {
			get { return authenticationType; }
			set { authenticationType = value; }
		}
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		SecurityCode securityCode;
		/// <summary>
		/// Null when the response has no securityCode key; callers must check before reading its
		/// flags.
		/// </summary>
		[JsonProperty ("securityCode")]
		public SecurityCode SecurityCode {
			get { return securityCode; }
			set { securityCode = value; }
		}
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		TrustedPhoneNumber trustedPhoneNumber;
		/// <summary>
		/// Holds one entry, separate from the TrustedPhoneNumbers sequence below; both use the same
		/// type.
		/// </summary>
		[JsonProperty ("trustedPhoneNumber")]
		public TrustedPhoneNumber TrustedPhoneNumber {
			get { return trustedPhoneNumber; }
			set { trustedPhoneNumber = value; }
		}
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		IEnumerable<TrustedPhoneNumber> trustedPhoneNumbers;
		/// <summary>
		/// Because the declared type is an interface, Newtonsoft.Json fills it with a list it
		/// creates. It is null when the key is missing and empty when the JSON array is empty.
		/// </summary>
		[JsonProperty ("trustedPhoneNumbers")]
		public IEnumerable<TrustedPhoneNumber> TrustedPhoneNumbers {
			get { return trustedPhoneNumbers; }
			set { trustedPhoneNumbers = value; }
		}
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		bool supportsRecovery;
		/// <summary>
		/// Flags are non-nullable, so a missing key and an explicit false both read as false and
		/// callers cannot tell them apart.
		/// </summary>
		[JsonProperty ("supportsRecovery")]
		public bool SupportsRecovery {
			get { return supportsRecovery; }
			set { supportsRecovery = value; }
		}
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		string recoveryUrl;
		/// <summary>
		/// The URL values are kept as plain strings, with no parsing or checking.
		/// </summary>
		[JsonProperty ("recoveryUrl")]
		public string RecoveryUrl {
			get { return recoveryUrl; }
			set { recoveryUrl = value; }
		}
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		bool hsa2Account;
		[JsonProperty ("hsa2Account")]
		public bool Hsa2Account {
			get { return hsa2Account; }
			set { hsa2Account = value; }
		}
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		bool managedAccount;
		[JsonProperty ("managedAccount")]
		public bool ManagedAccount {
			get { return managedAccount; }
			set { managedAccount = value; }
		}
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		string aboutTwoFactorAuthenticationUrl;
		[JsonProperty ("aboutTwoFactorAuthenticationUrl")]
		public string AboutTwoFactorAuthenticationUrl {
			get { return aboutTwoFactorAuthenticationUrl; }
			set { aboutTwoFactorAuthenticationUrl = value; }
		}
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		string repairPhoneNumberWebUrl;
		[JsonProperty ("repairPhoneNumberWebUrl")]
		public string RepairPhoneNumberWebUrl {
			get { return repairPhoneNumberWebUrl; }
			set { repairPhoneNumberWebUrl = value; }
		}
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		string repairPhoneNumberUrl;
		[JsonProperty ("repairPhoneNumberUrl")]
		public string RepairPhoneNumberUrl {
			get { return repairPhoneNumberUrl; }
			set { repairPhoneNumberUrl = value; }
		}
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		string recoveryWebUrl;
		[JsonProperty ("recoveryWebUrl")]
		public string RecoveryWebUrl {
			get { return recoveryWebUrl; }
			set { recoveryWebUrl = value; }
		}
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		string cantUsePhoneNumberUrl;
		[JsonProperty ("cantUsePhoneNumberUrl")]
		public string CantUsePhoneNumberUrl {
			get { return cantUsePhoneNumberUrl; }
			set { cantUsePhoneNumberUrl = value; }
		}
	}

	/// <summary>
	/// One phone number entry, used both as TwoStepInfo.TrustedPhoneNumber and as the items of
	/// TwoStepInfo.TrustedPhoneNumbers.
	/// </summary>
	public class TrustedPhoneNumber
	{
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		bool verified;
		[JsonProperty ("verified")]
		public bool Verified {
			get { return verified; }
			set { verified = value; }
		}
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		bool pending;
		[JsonProperty ("pending")]
		public bool Pending {
			get { return pending; }
			set { pending = value; }
		}
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		string lastTwoDigits;
		/// <summary>
		/// Kept as a string so a leading zero survives; for example "07" would become 7 as a
		/// number.
		/// </summary>
		[JsonProperty ("lastTwoDigits")]
		public string LastTwoDigits {
			get { return lastTwoDigits; }
			set { lastTwoDigits = value; }
		}
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		string obfuscatedNumber;
		[JsonProperty ("obfuscatedNumber")]
		public string ObfuscatedNumber {
			get { return obfuscatedNumber; }
			set { obfuscatedNumber = value; }
		}
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		string countryDialCode;
		/// <summary>
		/// The dial code and the country code are separate strings, and neither is derived from the
		/// other or from Number.
		/// </summary>
		[JsonProperty ("countryDialCode")]
		public string CountryDialCode {
			get { return countryDialCode; }
			set { countryDialCode = value; }
		}
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		string countryCode;
		[JsonProperty ("countryCode")]
		public string CountryCode {
			get { return countryCode; }
			set { countryCode = value; }
		}
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		string pushMode;
		[JsonProperty ("pushMode")]
		public string PushMode {
			get { return pushMode; }
			set { pushMode = value; }
		}
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		string number;
		[JsonProperty ("number")]
		public string Number {
			get { return number; }
			set { number = value; }
		}
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		DateTime updateDate;
		/// <summary>
		/// Newtonsoft.Json converts the JSON date into a DateTime; a missing key leaves
		/// DateTime.MinValue, and a JSON null cannot convert because the type is not nullable.
		/// </summary>
		[JsonProperty ("updateDate")]
		public DateTime UpdateDate {
			get { return updateDate; }
			set { updateDate = value; }
		}
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		DateTime createDate;
		[JsonProperty ("createDate")]
		public DateTime CreateDate {
			get { return createDate; }
			set { createDate = value; }
		}
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		string rawNumber;
		[JsonProperty ("rawNumber")]
		public string RawNumber {
			get { return rawNumber; }
			set { rawNumber = value; }
		}
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		string numberWithDialCode;
		/// <summary>
		/// Stored exactly as received and not built from CountryDialCode and Number.
		/// </summary>
		[JsonProperty ("numberWithDialCode")]
		public string NumberWithDialCode {
			get { return numberWithDialCode; }
			set { numberWithDialCode = value; }
		}
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		DateTime verifiedDate;
		[JsonProperty ("verifiedDate")]
		public DateTime VerifiedDate {
			get { return verifiedDate; }
			set { verifiedDate = value; }
		}
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		int id;
		[JsonProperty ("id")]
		public int Id {
			get { return id; }
			set { id = value; }
		}

	}

	/// <summary>
	/// The rules and locks for the security code: the expected code length plus four lock and rate
	/// flags, each false when absent.
	/// </summary>
	public class SecurityCode
	{
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		int length;
		/// <summary>
		/// The attribute binds this property to the JSON key "length", whatever the property's own
		/// spelling; it is zero when the key is absent.
		/// </summary>
		[JsonProperty ("length")]
		public int Lenght {
			get { return length; }
			set { length = value; }
		}
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		bool tooManyCodesSent;
		[JsonProperty ("tooManyCodesSent")]
		public bool TooManyCodesSent {
			get { return tooManyCodesSent; }
			set { tooManyCodesSent = value; }
		}
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		bool tooManyCodesLock;
		[JsonProperty ("tooManyCodesLock")]
		public bool TooManyCodesLock {
			get { return tooManyCodesLock; }
			set { tooManyCodesLock = value; }
		}
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		bool tooManyCodesValidated;
		[JsonProperty ("tooManyCodesValidated")]
		public bool TooManyCodesValidated {
			get { return tooManyCodesValidated; }
			set { tooManyCodesValidated = value; }
		}
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		bool securityCodeLocked;
		[JsonProperty ("securityCodeLocked")]
		public bool SecurityCodeLocked {
			get { return securityCodeLocked; }
			set { securityCodeLocked = value; }
		}
	}
}
