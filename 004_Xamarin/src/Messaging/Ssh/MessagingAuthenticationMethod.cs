/*
 * Combines up to three SSH.NET sign-in methods behind one method so a connection can try them in
 * turn. The constructor builds a private key method when an information provider supplies an
 * existing key file, and keyboard-interactive plus password methods when a password provider is
 * given; either group may be missing. Authenticate then tries key, keyboard-interactive and
 * password in that order, treats a missing method or an exception as failure, and stops at the
 * first success.
 */
using System;
using System.IO;
using System.Security;
using Renci.SshNet;
using Xamarin.Messaging.Ssh.Properties;

namespace Xamarin.Messaging.Ssh
{
    public class MessagingAuthenticationMethod : AuthenticationMethod
    {
        static readonly ITracer tracer = Tracer.Get<MessagingAuthenticationMethod>();
        PrivateKeyAuthenticationMethod privateKeyBasedAuthentication;
        KeyboardInteractiveAuthenticationMethod interactiveBasedAuthentication;
        PasswordAuthenticationMethod passwordBasedAuthentication;

        public MessagingAuthenticationMethod(string username, Func<SecureString> passwordProvider)
            : this(username, passwordProvider, null)
        {
        }

        public MessagingAuthenticationMethod(string username, ISshInformationProvider sshInformationProvider)
            : this(username, null, sshInformationProvider)
        {
        }

        public MessagingAuthenticationMethod(string username, Func<SecureString> passwordProvider, ISshInformationProvider sshInformationProvider)
            : base(username)
        {
            InitializePrivateKeyAuthentication(username, sshInformationProvider);
            InitializePasswordAuthentication(username, passwordProvider);
        }
        
        /// <summary>
        /// Gets the authentication method name.
        /// </summary>
        public override string Name
        {
            get
            {
                // The name is fixed and does not depend on which inner methods were built.
                return "publickey";
            }
        }

        public bool UseSshKeys
        {
            get
            {
                // True only when a key file was found and loaded at construction.
                return this.privateKeyBasedAuthentication != null;
            }
        }

        /// <summary>
        /// Authenticates the user, trying the private key, keyboard-interactive and password methods in turn.
        /// </summary>
        /// <param name="session">The session to authenticate.</param>
        /// <returns>
        /// <see cref="AuthenticationResult.Success"/> if authentication succeded; otherwise the result of the last attempted method.
        /// </returns>
        public override AuthenticationResult Authenticate(Session session)
        {
            var result = AuthenticationResult.Success;
            // Slots are tried in this fixed order and a null slot yields Failure, so with no
            // methods built the result is Failure; the initial Success is never returned because
            // the loop always runs at least once.
            var methods = new AuthenticationMethod[] { this.privateKeyBasedAuthentication, this.interactiveBasedAuthentication, this.passwordBasedAuthentication };
            foreach (var method in methods)
            {
                result = TryAuthenticate(session, method);

                // Any other result, including PartialSuccess, moves on to the next slot; if none
                // succeeds, the password method's result, or Failure when it is absent, is
                // returned.
                if (result == AuthenticationResult.Success)
                {
                    break;
                }
            }

            return result;
        }

        void InitializePrivateKeyAuthentication(string username, ISshInformationProvider sshInformationProvider)
        {
            if (sshInformationProvider == null)
            {
                return;
            }

            var privateKeyFile = sshInformationProvider.GetPrivateKeyFile();

            // A missing or nonexistent key file leaves key authentication off without raising an
            // error.
            if (string.IsNullOrEmpty(privateKeyFile) || !File.Exists(privateKeyFile))
            {
                return;
            }

            // Blocks on the provider's task during construction; a null passphrase selects the
            // constructor for an unencrypted key.
            var passPhraseString = sshInformationProvider.GetPassPhraseAsync().Result;

            var keyboardBasedFile = passPhraseString == null 
                ? new PrivateKeyFile(privateKeyFile) 
                : new PrivateKeyFile(privateKeyFile, passPhraseString.ToUnsecureString());

            this.privateKeyBasedAuthentication = new PrivateKeyAuthenticationMethod(username, keyboardBasedFile);
        }

        void InitializePasswordAuthentication(string username, Func<SecureString> passwordProvider)
        {
            if (passwordProvider == null)
            {
                return;
            }
            
            // The password is read once here and kept as a plain string for both methods below, so
            // later changes in the provider are not seen.
            var password = passwordProvider().ToUnsecureString();

            this.interactiveBasedAuthentication = new KeyboardInteractiveAuthenticationMethod(username);
            this.interactiveBasedAuthentication.AuthenticationPrompt +=
                (sender, e) =>
                {
                    // Every prompt the server sends, whatever its text, is answered with the same
                    // password.
                    foreach (var prompt in e.Prompts)
                    {
                        prompt.Response = password;
                    }
                };

            this.passwordBasedAuthentication = new PasswordAuthenticationMethod(username, password);
        }

        AuthenticationResult TryAuthenticate(Session session, AuthenticationMethod method)
        {
            if (method == null)
            {
                return AuthenticationResult.Failure;
            }

            try
            {
                return method.Authenticate(session);
            }
            catch (Exception ex)
            {
                // Exceptions are logged with the inner method's type name and turned into Failure
                // so the next method still gets its turn.
                tracer.Warn(ex, Resources.MessagingAuthenticationMethod_Error, method.GetType().Name);
                return AuthenticationResult.Failure;
            }
        }
    }
}
