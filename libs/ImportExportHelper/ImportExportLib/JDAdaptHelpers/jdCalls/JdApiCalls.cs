using System.Threading.Tasks;
using RallaRiaInterface;

namespace ImportExportLib.JDAdaptHelpers.jdCalls
{
    /// <summary>
    /// The program's connection to the RallaRia cloud: the client of 009 with the program's app
    /// credentials (settings) and the user's sign-in.
    /// </summary>
    public class JdApiCalls
    {
        private readonly JdInterface _jdInterface;

        /// <summary>
        /// Token and secret are the OAuth 1 credentials; null for the OAuth 2 sign-in.
        /// </summary>
        public JdApiCalls(string accessToken, string accessSecret)
        {
            _jdInterface = new JdInterface(CallingAppsSettings.OurAppIds.TorvoRix, accessToken, accessSecret);
        }

        public Resources Resources => _jdInterface.Resources;

        /// <summary>
        /// The sign-in page's address.
        /// </summary>
        public Task<string> getRedirectUrl()
        {
            return Resources.getRedirectUrl();
        }

        /// <summary>
        /// Trades the sign-in's code for tokens; the address of the organization connections page
        /// when the user still has to give access, else null.
        /// </summary>
        public Task<string> callback(string code)
        {
            return Resources.callback(code);
        }
    }
}
