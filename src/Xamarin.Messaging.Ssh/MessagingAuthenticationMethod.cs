/*
 * Combines up to three SSH.NET authentication methods into one object that a connection can use.
 * The constructors build a public-key method when a provider supplies an existing key file. They
 * build keyboard-interactive and password methods when a password provider is given. Authenticate
 * tries these in a fixed order against the same session, skipping missing ones and stopping at the
 * first success. Name reports the RFC 4252 name of the first available method.
 */
using System;
using System.IO;
using System.Security;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Xamarin.Messaging.Ssh
{
    /// <summary>
    /// Xamarin Messaging custom SSH authentication method implementation.
    /// The individual authentication methods are tried in turn, starting with the most secure one,
    /// until one of them succeeds
    /// </summary>
	public class MessagingAuthenticationMethod : AuthenticationMethod
	{
		/// <summary>
		/// Shared by all instances and used only to log exceptions thrown by an individual method.
		/// </summary>
		static readonly ITracer tracer = Tracer.Get<MessagingAuthenticationMethod> ();
		/// <summary>
		/// Each of these three fields stays null when its inputs are absent; Name and Authenticate
		/// treat null as not available.
		/// </summary>
		PrivateKeyAuthenticationMethod privateKeyBasedAuthentication;
		KeyboardInteractiveAuthenticationMethod interactiveBasedAuthentication;
		PasswordAuthenticationMethod passwordBasedAuthentication;

		/// <summary>
		/// Initializes a new instance of the <see cref="Xamarin.Messaging.Ssh.MessagingAuthenticationMethod"/> class.
		/// </summary>
		/// <param name="username">Username.</param>
		/// <param name="passwordProvider">Password provider.</param>
		public MessagingAuthenticationMethod (string username, Func<SecureString> passwordProvider)
			: this (username, passwordProvider, null)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Xamarin.Messaging.Ssh.MessagingAuthenticationMethod"/> class.
		/// </summary>
		/// <param name="username">Username.</param>
		/// <param name="sshInformationProvider">Ssh information provider.</param>
		public MessagingAuthenticationMethod (string username, ISshInformationProvider sshInformationProvider)
			: this (username, null, sshInformationProvider)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Xamarin.Messaging.Ssh.MessagingAuthenticationMethod"/> class.
		/// </summary>
		/// <param name="username">Username.</param>
		/// <param name="passwordProvider">Password provider.</param>
		/// <param name="sshInformationProvider">Ssh information provider.</param>
		public MessagingAuthenticationMethod (string username, Func<SecureString> passwordProvider, ISshInformationProvider sshInformationProvider)
			: base (username)
		{
			// Try all authentication methods starting with most secure one
			InitializePrivateKeyAuthentication (username, sshInformationProvider);
			// Runs after the key setup. Either call may leave its fields null, and with both
			// providers null every method stays null.
			InitializePasswordAuthentication (username, passwordProvider);
		}

		/// <summary>
		/// Gets the name of the preferred authentication method as defined by RFC 4252.
		/// </summary>
		/// <value>The name of the authentication method.</value>
		public override string Name {
			get {
				// Start with the more secure answer. Preferred method for the SSH Client to use
				string method = string.Empty;
				// If neither provider yielded a method, the empty string is returned.
				if (privateKeyBasedAuthentication != null) {
					method = "publickey";
				} else if (interactiveBasedAuthentication != null) {
					method = "keyboard-interactive";
				} else if (passwordBasedAuthentication != null) {
					method = "password";
				}

				return method;
			}
		}

		/// <summary>
		/// Authenticate the specified session. Among all auth modes try to use the most secure ones
		/// </summary>
		/// <param name="session">Session.</param>
		public override AuthenticationResult Authenticate (Session session)
		{
			// This initial value is always overwritten, because the array below always has three
			// entries. With all three null, the result is Failure.
			var result = AuthenticationResult.Success;
			// The array order fixes the attempt order: key first, then keyboard-interactive, then
			// password.
			foreach (var authMethod in new AuthenticationMethod [] {privateKeyBasedAuthentication, interactiveBasedAuthentication, passwordBasedAuthentication }) {
				// Breaks out of the loop as soon as authentication is achieved
				// Minimize the amount of requests to the server and performs authentication as fast as possible
				result = TryAuthenticate (session, authMethod);
				// Only Success stops the loop. PartialSuccess or Failure moves on, and the last
				// attempt's result is what gets returned.
				if (result == AuthenticationResult.Success) {
					break;
				}
			}

			return result;
		}

		void InitializePrivateKeyAuthentication (string username, ISshInformationProvider sshInformationProvider)
        {
            if (sshInformationProvider == null) {
                return;
            }

			string privateKeyFile = sshInformationProvider.GetPrivateKeyFile ();
			// A missing or nonexistent key path skips key authentication without throwing, which
			// leaves the password methods as the only options.
			if (string.IsNullOrEmpty (privateKeyFile) || !File.Exists (privateKeyFile)) {
				return;
			}

			SecureString passPhrase = sshInformationProvider.GetPassPhrase ();
			// PrivateKeyFile loads the key here, so an unreadable key or wrong passphrase surfaces
			// from the constructor rather than from Authenticate.
			PrivateKeyFile pair = passPhrase == null ? new PrivateKeyFile (privateKeyFile)
				: new PrivateKeyFile (privateKeyFile, passPhrase.ToUnsecureString ());

			privateKeyBasedAuthentication = new PrivateKeyAuthenticationMethod (username, new PrivateKeyFile[] { pair });
        }

		void InitializePasswordAuthentication (string username, Func<SecureString> passwordProvider)
		{
			if (passwordProvider == null) {
				return;
			}

			// The provider is called once, here. The resulting plain-text password is shared by
			// both methods below, so later changes to the provider's value are not seen.
			string password = passwordProvider ().ToUnsecureString ();
			interactiveBasedAuthentication = new KeyboardInteractiveAuthenticationMethod (username);
			// Answers every server prompt with the same password, whatever the prompt asks.
			interactiveBasedAuthentication.AuthenticationPrompt += delegate(object sender, AuthenticationPromptEventArgs e) {
				foreach (var prompt in e.Prompts) {
					prompt.Response = password;
				}
			};

			passwordBasedAuthentication = new PasswordAuthenticationMethod (username, password);
		}

		AuthenticationResult TryAuthenticate (Session session, AuthenticationMethod method)
		{
			// A method that was never set up counts as a failure, so the loop can move on to the
			// next one.
			if (method == null) {
				return AuthenticationResult.Failure;
			}

			try {
				return method.Authenticate (session);
			} catch (Exception ex) {
				// An exception is logged with the failing method's type name and treated as
				// Failure, so the next method still gets tried.
				tracer.Warn (ex, Properties.Resources.MessagingAuthenticationMethod_Error, method.GetType ().Name);
				return AuthenticationResult.Failure;
			}
		}
	}
}
