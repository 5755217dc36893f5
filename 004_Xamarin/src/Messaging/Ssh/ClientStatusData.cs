/*
 * Immutable pair of a client identifier and its status, both fixed by the constructor.
 */
namespace Xamarin.Messaging.Ssh
{
    public class ClientStatusData
    {
        public ClientStatusData(string clientid, ClientStatus status) {
            ClientId = clientid;
            Status = status;
        }

        public string ClientId { get; }

        public ClientStatus Status { get; }
    }
}
