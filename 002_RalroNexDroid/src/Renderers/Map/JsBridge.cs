using System;
using Android.Webkit;
using Java.Interop;
using Java.Lang;
using RalroNex.Map;

namespace RalroNex.Droid.Renderers.Map
{
    public class JsBridge : Java.Lang.Object
    {
        /// <summary>
        /// A weak reference, so the bridge held by the WebView does not keep the renderer alive.
        /// Once the renderer is collected, calls are ignored.
        /// </summary>
        private readonly WeakReference<HybridWebViewRenderer> _hybridWebViewRenderer;

        public JsBridge(HybridWebViewRenderer hybridRenderer)
        {
            _hybridWebViewRenderer = new WeakReference<HybridWebViewRenderer>(hybridRenderer);
        }

        /// <summary>
        /// Export gives JavaScript the name invokeAction, and JavascriptInterface is required for
        /// the call to be allowed. Calls arrive on the WebView's bridge thread; the action shows
        /// dialogs and switches profiles, so it runs on the UI thread.
        /// </summary>
        [JavascriptInterface]
        [Export("invokeAction")]
        public void InvokeAction(string data)
        {
            HybridWebViewRenderer hybridRenderer;

            if (_hybridWebViewRenderer != null && _hybridWebViewRenderer.TryGetTarget(out hybridRenderer))
            {
                var hybridWebView = (HybridWebView)hybridRenderer.Element;
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() => hybridWebView.InvokeAction(data));
            }
        }
    }
}
