/*
 * Locates SSH key files, tells whether keys exist and whether they are secured, and reads or saves
 * the key passphrase.
 */
using System.Security;

namespace Xamarin.Messaging.Ssh
{
	public interface ISshInformationProvider
	{
		bool HasKeys();
		bool HasSecuredKeys();
		string GetPublicKeyFile();
		string GetPrivateKeyFile();
		SecureString GetPassPhrase();
		void SavePassPhrase(SecureString passPhrase);
	}
}
