/*
 * Immutable pair of a peer's authentication token and status, built by Peer.GetAuthentication from
 * the native callback.
 */
namespace Quavilor.Sap
{
    public class AuthInfo
    {
        public readonly string Token;
        public readonly AuthInfoStatus Status;

        internal AuthInfo(string token, AuthInfoStatus status)
        {
            Token = token;
            Status = status;
        }
    }
}
