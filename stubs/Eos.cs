// Stand-in for Epic Online Services (Epic.OnlineServices): the product user id handle and the
// external account info that the game's lobby manager looks up for it.
namespace Epic.OnlineServices
{
    public class ProductUserId
    {
        private readonly string _id;
        public ProductUserId(string id) => _id = id;
        public bool IsValid() => !string.IsNullOrEmpty(_id);
        public override string ToString() => _id;
    }

    public enum ExternalAccountType { Epic, Steam }
}

namespace Epic.OnlineServices.Connect
{
    public struct ExternalAccountInfo
    {
        public ExternalAccountType AccountIdType { get; set; }
        public string AccountId { get; set; }
    }
}

namespace Mirror
{
    // Stand-in for Mirror, the game's networking: whether this client is connected to a lobby.
    public static class NetworkClient
    {
        public static bool active { get; set; }
    }
}
