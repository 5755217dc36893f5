/*
 * Holds the state of one sign-in session with Apple's developer services: the cookie store and
 * cancellation source that requests share, the user and team it acts for, and the lists of teams,
 * apps, devices, certificates and profiles that other code in the assembly fills through the
 * internal setters. Password and security-code prompts go to the two delegates given to the
 * constructor, each called with TransientFor and UserName. Cancel signals the shared token and can
 * block until the work stored in Task has ended.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;

namespace Xamarin.MacDev {
	public class AppleDeveloperServicesContext  {
		public delegate bool PasswordRequestDelegate (object transientFor, Uri uri, string userName, bool userPromptRequired, out string passwd);
		public delegate bool SecurityCodeRequestDelegate (object transientFor, string userName, int codeLenght, out string code);

		readonly SecurityCodeRequestDelegate requestSecurityCode;
		readonly PasswordRequestDelegate requestPassword;

		/// <summary>
		/// Set by the code that issues requests so the request in flight can be aborted; it is
		/// internal and has no locking.
		/// </summary>
		internal WebRequest CurrentWebRequest;
		
		/// <summary>
		/// Every list is created empty here except Teams, which is not assigned in the constructor.
		/// </summary>
		public AppleDeveloperServicesContext (object transientFor, string userName, AppleTeam specificTeam, PasswordRequestDelegate passwordRequestDelegate, SecurityCodeRequestDelegate requestSecurityCodeDelegate)
		{
			requestSecurityCode = requestSecurityCodeDelegate;
			requestPassword = passwordRequestDelegate;
			CancelSource = new CancellationTokenSource ();
			Cookies = new CookieContainer ();
			SpecificTeam = specificTeam;
			TransientFor = transientFor;
			UserName = userName;
			ProvisioningProfiles = new List<AppleProvisioningProfile> ();
			RootCertificates = new List<X509Certificate2> ();
			Certificates = new List<AppleCertificate> ();
			ApplicationGroups = new List<AppleAppGroup> ();
			Merchants = new List<AppleMerchant> ();
			Shoeboxes = new List<AppleShoebox> ();
			Devices = new List<AppleDevice> ();
			Apps = new List<AppleApp> ();
		}

		public CancellationTokenSource CancelSource { get; private set; }
		public CancellationToken CancelToken { get { return CancelSource.Token; } }
		public CookieContainer Cookies { get; private set; }
		public AppleTeam SpecificTeam { get; private set; }
		public object TransientFor { get; private set; }
		public string UserName { get; private set; }

		public Task Task { get; set; }

		public AppleDeveloper Developer { get; internal set; }
		public List<AppleTeam> Teams { get; internal set;  }
		public List<AppleApp> Apps { get; internal set; }
		public List<AppleDevice> Devices { get; internal set;  }
		public List<AppleMerchant> Merchants { get; internal set;  }
		public List<AppleShoebox> Shoeboxes { get; internal set;  }
		public List<AppleAppGroup> ApplicationGroups { get; internal set;  }
		public List<AppleCertificate> Certificates { get; internal set; }
		public List<X509Certificate2> RootCertificates { get; internal set;  }
		public List<AppleProvisioningProfile> ProvisioningProfiles { get; internal set; }
		public AppleAppGroup AddedApplicationGroup { get; internal set; }
		public AppleMerchant AddedMerchant { get; internal set; }
		public AppleDevice AddedDevice { get; internal set; }
		public AppleApp UpdatedApp { get; internal set; }
		public X509Certificate2 CreatedCertificate { get; internal set; }
		/// <summary>
		/// Each entry keys a string-to-string map by a Type, and the map starts empty for each new
		/// context.
		/// </summary>
		public Dictionary<Type, System.Collections.Generic.IDictionary<string, string>> CsrfTokens { get; internal set; } = new Dictionary<Type, System.Collections.Generic.IDictionary<string, string>> ();

		/// <summary>
		/// Builds the user's web URI and hands it to the password delegate; both the result and
		/// passwd come only from that delegate.
		/// </summary>
		internal bool TryGetPassword (bool userPromptRequired, out string passwd)
		{
			var uri = AppleDeveloperServices.GetWebUriForUser (UserName);

			return requestPassword (TransientFor, uri, UserName, userPromptRequired, out passwd);
		}

		internal bool TryGetSecurityCode (int codeLenght, out string code)
		{
			return requestSecurityCode (TransientFor, UserName, codeLenght, out code);
		}

		void AbortWebRequest ()
		{
			// The field is read once into a local, so a concurrent change between the null check
			// and Abort cannot swap the request being aborted.
			var request = CurrentWebRequest;

			if (request != null)
				request.Abort ();
		}

		/// <summary>
		/// With wait set, Task must already be assigned, because Task.Wait is called on it.
		/// </summary>
		public void Cancel (bool wait)
		{
			CancelSource.Cancel ();
			if (!wait)
				return;

			try {
				// Wait throws AggregateException when the task faulted or was cancelled, so
				// catching it lets a cancelled session end without an error.
				Task.Wait ();
			} catch (AggregateException) {
			}
		}
	}
}
