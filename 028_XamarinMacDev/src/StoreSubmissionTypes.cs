/*
 * Defines the data shapes used around store submission. These are a certificate signing request
 * kept with its RSA key, the JSON model of an iTunes Connect response (deserialized by
 * Newtonsoft.Json through the property names in the attributes), and the list of entitlement
 * kinds.
 */
using System.Xml.Serialization;
using System.Net.Cache;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Security.Cryptography;

namespace Xamarin.MacDev {
	/// <summary>
	/// Holds the private key and the request string together in one object.
	/// </summary>
	public class CertificateSigningRequest
	{
		public RSA PrivateKey { get; set; }
		public string Request { get; set; }
	}

	public class iTunesConnectResponseMessages
	{
		[Newtonsoft.Json.JsonProperty ("error")]
		public IEnumerable<string> Errors { get; set; }

		[Newtonsoft.Json.JsonProperty ("warn")]
		public IEnumerable<string> Warnings { get; set; }

		[Newtonsoft.Json.JsonProperty ("info")]
		public IEnumerable<string> Info { get; set; }
	}

	/// <summary>
	/// Three of these lists carry localization keys and not readable text, so the keys must be
	/// looked up to show a message; validationErrors is read as plain strings.
	/// </summary>
	public class iTunesConnectResponseData
	{
		/// <summary>
		/// Gets or sets the localization keys for the iTunes Connect errors.
		/// </summary>
		/// <example>appStore.cannotSubmitForReview.createBinary.keyNotFound</example>
		[Newtonsoft.Json.JsonProperty ("sectionErrorKeys")]
		public IEnumerable<string> Errors { get; set; }

		/// <summary>
		/// Gets or sets the localization keys for the iTunes Connect warnings.
		/// </summary>
		/// <example>appStore.cannotSubmitForReview.createBinary.keyNotFound</example>
		[Newtonsoft.Json.JsonProperty ("sectionWarningKeys")]
		public IEnumerable<string> Warnings { get; set; }

		/// <summary>
		/// Gets or sets the localization keys for the iTunes Connect info entries.
		/// </summary>
		/// <example>appStore.cannotSubmitForReview.createBinary.keyNotFound</example>
		[Newtonsoft.Json.JsonProperty ("sectionInfoKeys")]
		public IEnumerable<string> Info { get; set; }

		[Newtonsoft.Json.JsonProperty ("validationErrors")]
		public IEnumerable<string> ValidationErrors { get; set; }
	}

	/// <summary>
	/// The JSON names come from the attributes, so renaming a C# property does not change which
	/// field it binds. StatusCode is read as a string, not a number.
	/// </summary>
	public class iTunesConnectResponse {
		[Newtonsoft.Json.JsonProperty ("data")]
		public iTunesConnectResponseData Data { get; set; }

		[Newtonsoft.Json.JsonProperty ("statusCode")]
		public string StatusCode { get; set; }

		[Newtonsoft.Json.JsonProperty ("messages")]
		public iTunesConnectResponseMessages Messages { get; set; }
	}

	/// <summary>
	/// No values are given, so members are numbered from 0 in declaration order, and inserting one
	/// renumbers every later member.
	/// </summary>
	public enum AppleEntitlement
	{
		ApplePay,
		ApplicationGroups,
		AssociatedDomains,
		DataProtection,
		GameCenter,
		HealthKit,
		HomeKit,
		iCloud,
		InAppPurchase,
		InterAppAudio,
		KeychainAccess,
		Maps,
		PassBook,
		Push,
		PersonalVPN,
		WirelessAccessoryConfiguration
	}
}
