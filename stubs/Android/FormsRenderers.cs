// Stand-in for the Android host (Xamarin.Forms.Platform.Android renderers): no Android is on
// these machines, so no renderer draws anything. The headless screen creates the registered
// renderer of an element that comes on screen (IVisualElementRenderer.SetElement). The bases keep
// their element, raise OnElementChanged when SetElement gives them one (creating a plain native
// control first) and forward the element's property changes. The web view renderer hands the
// element's scripts to its WebView as javascript: urls, and FormsWebViewClient tells the element
// when a page has loaded (Navigated), as Forms does.
using System;
using System.ComponentModel;
using Android.Content;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }

        public ExportRendererAttribute(Type handler, Type target, Type[] supportedVisuals) : base(handler, target, supportedVisuals)
        {
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }

        public TElement NewElement { get; }
    }

    /// <summary>What the platform calls on the renderer it creates for an element.</summary>
    public interface IVisualElementRenderer : IRegisterable
    {
        void SetElement(VisualElement element);
    }

    public class VisualElementRenderer<TElement> : global::Android.Views.ViewGroup, IVisualElementRenderer where TElement : VisualElement
    {
        public VisualElementRenderer()
        {
        }

        protected VisualElementRenderer(Context context) : base(context)
        {
        }

        public TElement Element { get; private set; }

        /// <summary>
        /// A null element is accepted here and only unhooks the old one, unlike Forms, which throws
        /// ArgumentNullException.
        /// </summary>
        public void SetElement(TElement element)
        {
            var oldElement = Element;
            if (oldElement != null)
                oldElement.PropertyChanged -= OnElementPropertyChanged;
            Element = element;
            if (element != null)
                element.PropertyChanged += OnElementPropertyChanged;
            OnElementChanged(new ElementChangedEventArgs<TElement>(oldElement, element));
        }

        /// <summary>
        /// An element of the wrong type fails on the cast with InvalidCastException here, whereas
        /// Forms checks the type first and throws ArgumentException.
        /// </summary>
        void IVisualElementRenderer.SetElement(VisualElement element) => SetElement((TElement)element);

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e)
        {
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Nothing is laid out here, unlike Forms, where the renderer lays out its child views.
        /// </summary>
        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Element != null)
                Element.PropertyChanged -= OnElementPropertyChanged;
            base.Dispose(disposing);
        }
    }

    public class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView>
        where TView : View
        where TNativeView : global::Android.Views.View
    {
        public ViewRenderer()
        {
        }

        protected ViewRenderer(Context context) : base(context)
        {
        }

        public TNativeView Control { get; private set; }

        protected virtual TNativeView CreateNativeControl() => null;

        /// <summary>
        /// The control is only stored and is never added as a child view, unlike Forms, where
        /// SetNativeControl adds it to the renderer.
        /// </summary>
        protected void SetNativeControl(TNativeView control) => Control = control;

        protected override void OnElementChanged(ElementChangedEventArgs<TView> e)
        {
            base.OnElementChanged(e);
            if (Control == null && e.NewElement != null)
            {
                var control = CreateNativeControl();
                if (control != null)
                    SetNativeControl(control);
            }
        }
    }

    public class ViewRenderer : ViewRenderer<View, global::Android.Views.View>
    {
        public ViewRenderer(Context context) : base(context)
        {
        }
    }

    public class FormsEditText : EditText
    {
        public FormsEditText(Context context) : base(context)
        {
        }
    }

    public class FormsImageView : ImageView
    {
        public FormsImageView(Context context) : base(context)
        {
        }
    }

    public class EntryRenderer : ViewRenderer<Entry, FormsEditText>
    {
        public EntryRenderer(Context context) : base(context)
        {
        }

        protected override FormsEditText CreateNativeControl() => new FormsEditText(Context);
    }

    public class EditorRenderer : ViewRenderer<Editor, FormsEditText>
    {
        public EditorRenderer(Context context) : base(context)
        {
        }

        protected override FormsEditText CreateNativeControl() => new FormsEditText(Context);
    }

    public class ImageRenderer : ViewRenderer<Image, FormsImageView>
    {
        public ImageRenderer()
        {
        }

        public ImageRenderer(Context context) : base(context)
        {
        }

        protected override FormsImageView CreateNativeControl() => new FormsImageView(Context);
    }

    public class SliderRenderer : ViewRenderer<Slider, SeekBar>
    {
        public SliderRenderer(Context context) : base(context)
        {
        }

        protected override SeekBar CreateNativeControl() => new SeekBar(Context);
    }

    public class WebViewRenderer : ViewRenderer<WebView, global::Android.Webkit.WebView>
    {
        public WebViewRenderer(Context context) : base(context)
        {
        }

        protected override global::Android.Webkit.WebView CreateNativeControl() => new global::Android.Webkit.WebView(Context);

        protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            base.OnElementChanged(e);
            if (e.OldElement != null)
                ((IWebViewController)e.OldElement).EvalRequested -= OnEvalRequested;
            if (e.NewElement != null)
                ((IWebViewController)e.NewElement).EvalRequested += OnEvalRequested;
        }

        // WebView.Eval: the script runs in the page loaded, given as a javascript: url.
        private void OnEvalRequested(object sender, EvalRequested e) => Control.LoadUrl("javascript:" + e.Script);
    }

    public class FormsWebViewClient : global::Android.Webkit.WebViewClient
    {
        public FormsWebViewClient(WebViewRenderer renderer)
        {
            Renderer = renderer;
        }

        protected WebViewRenderer Renderer { get; }

        /// <summary>The page has loaded: the element raises Navigated.</summary>
        public override void OnPageFinished(global::Android.Webkit.WebView view, string url)
        {
            if (Renderer.Element == null)
                return;
            var source = new UrlWebViewSource { Url = url };
            ((IWebViewController)Renderer.Element).SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, source, url, WebNavigationResult.Success));
            base.OnPageFinished(view, url);
        }
    }
}

namespace Xamarin.Forms.Platform.Android.AppCompat
{
    public class ButtonRenderer : ViewRenderer<Button, AppCompatButton>
    {
        public ButtonRenderer()
        {
        }

        public ButtonRenderer(Context context) : base(context)
        {
        }

        protected override AppCompatButton CreateNativeControl() => new AppCompatButton(Context);
    }

    public class PickerRenderer : ViewRenderer<Picker, EditText>
    {
        public PickerRenderer(Context context) : base(context)
        {
        }

        protected override EditText CreateNativeControl() => new EditText(Context);
    }

    public class FlyoutPageRenderer : VisualElementRenderer<FlyoutPage>
    {
        public FlyoutPageRenderer()
        {
        }

        public FlyoutPageRenderer(Context context) : base(context)
        {
        }
    }

    public class MasterDetailPageRenderer : VisualElementRenderer<MasterDetailPage>
    {
        public MasterDetailPageRenderer()
        {
        }

        public MasterDetailPageRenderer(Context context) : base(context)
        {
        }
    }
}
