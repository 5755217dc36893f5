/*
 * The contract used to register a main client, carrying its client id on one fixed topic.
 */
namespace Xamarin.Messaging.Messages
{
    [Topic("xma/register-main-client")]
    public class RegisterMainClient
    {
        public string ClientId { get; set; }
    }
}
