/*
 * Pairs a token with a status, both set once by an internal constructor and never changed.
 */
namespace Quavilor.Sap
{
    public class AuthInfo
    {
        public readonly string Token;
        public readonly AuthInfoStatus Status;

        internal AuthInfo(string token, AuthInfoStatus status)
        {
            this.Token = token;
            this.Status = status;
        }
    }
}
