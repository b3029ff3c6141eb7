using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace RalroNex.Services
{
    /// <summary>
    /// Fetches the Mapbox access token from the token server at the configured URL and hands it
    /// to the callback. Without a network, or when the server gives no token, nothing is handed
    /// back and the map keeps its offline tiles.
    /// </summary>
    public class MapboxTokenService
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        private readonly string _url;
        private readonly string _apiKey;
        private readonly Action<string> _onToken;

        public MapboxTokenService(string url, string apiKey, Action<string> onToken)
        {
            _url = url;
            _apiKey = apiKey;
            _onToken = onToken;
        }

        /// <summary>
        /// GET {url}mapbox/token with the key in the x-api-key header; the answer is JSON with a
        /// "token" field or the bare token. Returns the token, or null when there is none.
        /// </summary>
        public async Task<string> GetMapboxAccessToken()
        {
            string token;
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(_url), "mapbox/token")))
                {
                    request.Headers.Add("x-api-key", _apiKey);
                    using (var response = await Client.SendAsync(request))
                    {
                        if (!response.IsSuccessStatusCode)
                            return null;
                        string body = (await response.Content.ReadAsStringAsync()).Trim();
                        token = body.StartsWith("{") ? (string)JObject.Parse(body)["token"] : body;
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                return null;
            }

            if (string.IsNullOrEmpty(token))
                return null;
            _onToken?.Invoke(token);
            return token;
        }
    }
}
