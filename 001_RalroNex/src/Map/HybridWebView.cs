/*
 * Extends the Xamarin.Forms WebView with bindable Uri and Context properties and a two-way call
 * bridge. JSON coming from the page is read as an Action and dispatched by reflection to the
 * public method of the same name on Context. Outgoing Actions are turned into a script call and
 * evaluated on the main thread.
 */
using System;

using Newtonsoft.Json;

using Xamarin.Forms;

namespace RalroNex.Map
{

    public class HybridWebView : WebView
    {
        public static readonly BindableProperty UriProperty = BindableProperty.Create("Uri", typeof(string), typeof(HybridWebView), default(string));

        public string Uri
        {
            get { return (string)GetValue(UriProperty); }
            set { SetValue(UriProperty, value); }
        }

        public static readonly BindableProperty ContextProperty = BindableProperty.Create("Context", typeof(object), typeof(HybridWebView), default(object));

        public object Context
        {
            get { return GetValue(ContextProperty); }
            set { SetValue(ContextProperty, value); }
        }
        public void InvokeAction(string data)
        {
            if (data == null || Context == null)
            {
                return;
            }
            Action action = JsonConvert.DeserializeObject<Action>(data);
            // GetMethod matches public methods by name, and a name with no match does nothing. The
            // target receives Data as Json.NET built it.
            Context.GetType().GetMethod(action.Method)?.Invoke(Context, new object[] { action.Data });
        }
        public void InvokeWebViewAction(Action action)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // Example: Method "zoom" with Data 3 evaluates "zoom(3);", and null Data is sent
                // as an empty string argument.
                Eval(action.Method + "(" + JsonConvert.SerializeObject(action.Data ?? "") + ");");
            });
        }
        /// <summary>
        /// Returns before the script runs, because the awaited evaluation happens inside the posted
        /// lambda.
        /// </summary>
        public void InvokeWebViewActionAsync(Action action)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await EvaluateJavaScriptAsync(action.Method + "(" + JsonConvert.SerializeObject(action.Data ?? "") + ");");
            });
        }
    }
}
