// Stand-in for the Auth0.OidcClient Android package (not served here), over the served
// IdentityModel.OidcClient package's types: no browser and no network are on these machines, so
// the system browser prints the sign-in address it would open and reports an error, and every
// sign-in comes back with that error.
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;

namespace Auth0.OidcClient
{
    public class Auth0ClientOptions
    {
        public string Domain { get; set; }

        public string ClientId { get; set; }

        public string Scope { get; set; } = "openid profile";

        public IBrowser Browser { get; set; }
    }

    public class Auth0Client
    {
        private readonly Auth0ClientOptions _options;

        public Auth0Client(Auth0ClientOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        /// <summary>
        /// Opens the authorize address (client id, scope and the extra parameters' properties as
        /// query parameters) in the browser; an unsuccessful browser result is the login's error.
        /// </summary>
        public async Task<LoginResult> LoginAsync(object extraParameters = null, CancellationToken cancellationToken = default)
        {
            var redirect = $"{_options.ClientId}://{_options.Domain}/callback";
            var query = new[]
            {
                ("client_id", _options.ClientId),
                ("redirect_uri", redirect),
                ("scope", _options.Scope),
                ("response_type", "code"),
            }.ToList();
            if (extraParameters != null)
            {
                foreach (var property in extraParameters.GetType().GetProperties())
                {
                    var value = property.GetValue(extraParameters)?.ToString();
                    query.RemoveAll(q => q.Item1 == property.Name);
                    query.Add((property.Name, value));
                }
            }
            var startUrl = $"https://{_options.Domain}/authorize?" + string.Join("&", query.Select(q => q.Item1 + "=" + WebUtility.UrlEncode(q.Item2 ?? "")));

            var browser = _options.Browser ?? new SystemBrowser();
            var result = await browser.InvokeAsync(new BrowserOptions(startUrl, redirect), cancellationToken);
            if (result.ResultType != BrowserResultType.Success)
                return new LoginResult(result.Error ?? result.ResultType.ToString());
            return new LoginResult("the code exchange needs the network, which is not here");
        }
    }

    public class SystemBrowser : IBrowser
    {
        public Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
        {
            Console.WriteLine("[browser] " + options.StartUrl);
            return Task.FromResult(new BrowserResult { ResultType = BrowserResultType.UnknownError, Error = "no browser on this machine" });
        }
    }

    /// <summary>Carries the login callback from the activity to a waiting browser.</summary>
    public class ActivityMediator
    {
        public static ActivityMediator Instance { get; } = new ActivityMediator();

        public event Action<string> ActivityMessageReceived;

        public void Send(string response)
        {
            ActivityMessageReceived?.Invoke(response);
        }
    }
}
