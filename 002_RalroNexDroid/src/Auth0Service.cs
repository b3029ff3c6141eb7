/*
 * Logs a user in through Auth0 in the system browser and returns the access token it gets.
 * CreateAuth0 builds a new client on every call and asks for both an ID token and an access token
 * for the API audience. It keeps the access token in a field only when the login result reports no
 * error. On an error result or a thrown exception, the method returns whatever the field held
 * before.
 */
using Auth0.OidcClient;
using RalroNex.Interfaces;
using IdentityModel.OidcClient;
using System;
using System.Threading.Tasks;

namespace RalroNex.Droid
{
    public class Auth0Service : IAuth0
    {
        // The login redirect MainActivity's intent filter takes: <package>://<domain>/android/<package>/callback.
        public const string CALLBACK_SCHEME = "ralronex.android";
        public const string DOMAIN = "login.identity.example";
        public const string LOGIN_CALLBACK_PATH = "/android/ralronex.android/callback";
        private Auth0Client _auth0Client;
        private string _accessToken = "";

        public async Task<string> CreateAuth0()
        {
            try
            {
                // use with Auth0
                _auth0Client = new Auth0Client(
                    new Auth0ClientOptions
                    {
                        Domain = "login.identity.example",
                        Browser = new SystemBrowser(),
                        ClientId = "YOUR_AUTH0_CLIENT_ID"
                    });

                var extraParameters = new { audience = "api.identity.example", response_type = "id_token token" };
                var result = await _auth0Client.LoginAsync(extraParameters);
                

                // An error result leaves _accessToken untouched, so an earlier successful login's
                // token is returned again.
                if (!result.IsError)
                {
                    _accessToken = result.AccessToken;
                }
            }
            catch
            {
                return _accessToken;
            }

            return _accessToken;
        }       
    }
}
