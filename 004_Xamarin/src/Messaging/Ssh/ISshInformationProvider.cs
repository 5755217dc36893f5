/*
 * Supplies public and private key file paths, reports whether keys exist and whether they are
 * secured, and fetches a pass phrase asynchronously as a SecureString.
 */
using System.Security;
using System.Threading.Tasks;

namespace Xamarin.Messaging.Ssh
{
    public interface ISshInformationProvider
    {
        bool HasKeys();
        bool HasSecuredKeys();
        string GetPublicKeyFile();
        string GetPrivateKeyFile();
        Task<SecureString> GetPassPhraseAsync();
    }
}
