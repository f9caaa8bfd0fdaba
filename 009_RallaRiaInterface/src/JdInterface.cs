/*
 * Creates one JdRestClient from the app id and optional token pair, then passes it to Security and
 * Resources so both share its connection and credentials.
 */
namespace RallaRiaInterface
{
    public class JdInterface
    {
        public Security Security;
        public Resources Resources;

        private readonly JdRestClient jdRestClient;
        public JdInterface(CallingAppsSettings.OurAppIds AppID, string accessToken = null, string accessSecret = null)
        {
            jdRestClient = new JdRestClient(AppID, accessToken, accessSecret);
            Security = new Security(jdRestClient);
            Resources = new Resources(jdRestClient);
        }


    }
}
