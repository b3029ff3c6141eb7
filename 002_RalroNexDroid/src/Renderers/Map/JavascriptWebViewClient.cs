/*
 * A WebView client for the map page that does two jobs. It injects a JavaScript snippet after each
 * page finishes loading. It also serves map tile requests from a folder on external storage
 * instead of the app's assets. All other requests fall through to the Forms base client.
 */
using System;
using Android.Graphics;
using Android.Webkit;
using Xamarin.Forms.Platform.Android;
using Android.OS;
using IOException = System.IO.IOException;
using Path = System.IO.Path;


namespace RalroNex.Droid.Renderers.Map
{
    public class JavascriptWebViewClient : FormsWebViewClient
    {
        private readonly string _javascript;

        public JavascriptWebViewClient(HybridWebViewRenderer renderer, string javascript) : base(renderer)
        {
            _javascript = javascript;
        }

        public override void OnPageFinished(Android.Webkit.WebView view, string url)
        {
            base.OnPageFinished(view, url);
            // Running the script after every page load means the helper function exists on every
            // page, including after reloads.
            view.EvaluateJavascript(_javascript, null);
        }

        public override WebResourceResponse ShouldInterceptRequest(Android.Webkit.WebView view, IWebResourceRequest request)
        {
            var externalStorageDir = Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "OBNEVANController");
            
            var modifiedUri = request.Url?.ToString();

            if (modifiedUri?.Contains("file:///android_asset/Map/Tiles") == true)
            {
                modifiedUri = modifiedUri.Replace("file:///android_asset/Map", externalStorageDir);
                return getBinaryEncodedMapTileWebResourceResponse(modifiedUri);
            }

            // Only tile requests are intercepted.
            return base.ShouldInterceptRequest(view, request);
        }


        private WebResourceResponse getBinaryEncodedMapTileWebResourceResponse(String url) {

            try {
                var fileInputStream = new System.IO.FileStream(url, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                // The open file stream becomes the response body, served as PNG.
                return new WebResourceResponse("image/png", "binary", fileInputStream);
            } catch (IOException) {
                // Returning null makes the WebView load the request itself, as if it had not been
                // intercepted.
                return null;
            } catch (UnauthorizedAccessException) {
                return null;
            }
        }
    }
}
