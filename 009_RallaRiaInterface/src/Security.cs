/*
 * Passes the client's token-and-secret handshake through: RetrieveRequestToken returns a request
 * token, secret and authorization URL, and GetAccessToken exchanges these together with a
 * verifier.
 */
using System.Collections.Generic;

namespace RallaRiaInterface
{
    public class Security
    {
        private readonly JdRestClient jdClient;

        public Security(JdRestClient jdClient)
        {
            this.jdClient = jdClient;
        }

        public void SetAccessCredentials(string accessToken, string accessSecret)
        {
            jdClient.SetAccessCredentials(accessToken, accessSecret);
        }

        public Dictionary<string, string> RetrieveRequestToken(string authCallBack = null)
        {
            string token, secret;
            string url = jdClient.RetrieveRequestToken(authCallBack, out token, out secret);
            return new Dictionary<string, string> { { "token", token }, { "secret", secret }, { "url", url } };
        }

        public Dictionary<string, string> GetAccessToken(string token, string secret, string verifier)
        {
            // The result reads token and secret after the call, so it carries whatever values the
            // client leaves in the ref arguments.
            jdClient.ExchangeRequestTokenForAccessToken(ref token, ref secret, verifier);
            return new Dictionary<string, string> { { "token", token }, { "secret", secret } };
        }
    }
}
