/*
 * Renders HybridWebView as an Android WebView that loads a page from the app's Map assets. The
 * page can call back into C# through a JavaScript bridge named jsBridge. The bridge is removed
 * when the element is detached. When a new element arrives, the renderer installs a client that
 * injects the invokeCSharpAction helper after each page load, registers the bridge and loads the
 * URL.
 */
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using ARelativeLayout = Android.Widget.RelativeLayout;
using ARelativeLayoutParams = Android.Widget.RelativeLayout.LayoutParams;
using AWebView = Android.Webkit.WebView;
using Android.Content;
using Android.Webkit;
using RalroNex.Map;
using System;
using Debug = System.Diagnostics.Debug;
using Path = System.IO.Path;
using RalroNex.Droid.Renderers.Map;

[assembly: ExportRenderer(typeof(HybridWebView), typeof(HybridWebViewRenderer))]
namespace RalroNex.Droid.Renderers.Map
{
    public class HybridWebViewRenderer : WebViewRenderer
    {
        /// <summary>
        /// Defines invokeCSharpAction for page scripts, which forwards to the bridge's
        /// invokeAction; the name jsBridge must match the interface registered below.
        /// </summary>
        private const string JAVASCRIPT_FUNCTION = "function invokeCSharpAction(data){jsBridge.invokeAction(data);}";
        private readonly Context context;

        public HybridWebViewRenderer(Context context) : base(context)
        {
            this.context = context;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.WebView> e)
        {
           
            base.OnElementChanged(e);

            // Settings are reapplied on every element change. Cached content is used before the
            // network whenever it is available.
            Control.Settings.JavaScriptEnabled = true;
            Control.Settings.SetAppCacheEnabled(true);
            Control.Settings.CacheMode = CacheModes.CacheElseNetwork;
            Control.Settings.SetRenderPriority(WebSettings.RenderPriority.High);

            if (e.OldElement != null)
            {
                // Removing the bridge keeps a detached element from still receiving page calls.
                Control.RemoveJavascriptInterface("jsBridge");
            }

            if (e.NewElement != null)
            {
            
                Control.SetWebViewClient(new JavascriptWebViewClient(this, JAVASCRIPT_FUNCTION));

                Control.AddJavascriptInterface(new JsBridge(this), "jsBridge");

                // The element's Uri is treated as a path relative to the Map asset folder.
                string url = "file:///android_asset/Map/"+  ((HybridWebView)Element).Uri;

                Control.LoadUrl(url);
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
