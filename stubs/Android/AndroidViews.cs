// Stand-in for the Android host (Mono.Android and AndroidX: views, widgets, text, WebKit,
// graphics): no Android is on these machines, so nothing is drawn on a screen. Views keep the
// values set on them; Canvas drawing is a no-op; Toast prints to stdout; a WebView finishes
// loading an asset page and prints the scripts it is given, running none. Bitmaps are real:
// decode, scale, create and compress hand on to SkiaSharp. The display is a 1920x1200 px
// tablet at 240 dpi (density 1.5).
using System;
using System.IO;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Text;
using Android.Text.Method;
using Android.Util;
using SkiaSharp;

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        public View() : this(Application.Context)
        {
        }

        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        public Resources Resources => Context.Resources;

        public int Width { get; private set; }

        public int Height { get; private set; }

        public float X { get; private set; }

        public float Y { get; private set; }

        public float Alpha { get; set; } = 1;

        public Drawable Background { get; private set; }

        /// <summary>No view has a parent here, so each view is its own root.</summary>
        public View RootView => this;

        /// <summary>
        /// Always null here. On Android, a view attached to a window returns that window's token,
        /// and only a detached view gives null.
        /// </summary>
        public IBinder WindowToken => null;

        public event EventHandler Click;

        public event EventHandler<LongClickEventArgs> LongClick;

        public void SetX(float x) => X = x;

        public void SetY(float y) => Y = y;

        public void SetWillNotDraw(bool willNotDraw)
        {
        }

        /// <summary>
        /// Does nothing here. On Android it schedules a redraw that later calls Draw and so OnDraw,
        /// but here OnDraw runs only when Draw is called directly.
        /// </summary>
        public void Invalidate()
        {
        }

        public void ClearFocus()
        {
        }

        public void SetBackgroundDrawable(Drawable background) => Background = background;

        /// <summary>
        /// Runs only OnDraw. Android's Draw also paints the background and draws the children
        /// around it.
        /// </summary>
        public virtual void Draw(Canvas canvas) => OnDraw(canvas);

        public bool PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
            return Click != null;
        }

        public bool PerformLongClick()
        {
            var args = new LongClickEventArgs(true);
            LongClick?.Invoke(this, args);
            return LongClick != null && args.Handled;
        }

        protected virtual void OnDraw(Canvas canvas)
        {
        }

        protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
        }

        internal void SetFrame(int width, int height)
        {
            Width = width;
            Height = height;
            OnLayout(true, 0, 0, width, height);
        }

        public class LongClickEventArgs : EventArgs
        {
            public LongClickEventArgs(bool handled)
            {
                Handled = handled;
            }

            public bool Handled { get; set; }
        }
    }

    public class ViewGroup : View
    {
        public ViewGroup()
        {
        }

        public ViewGroup(Context context) : base(context)
        {
        }

        public virtual bool OnInterceptTouchEvent(MotionEvent ev) => false;
    }

    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Move = 2,
        Cancel = 3,
    }

    public sealed class MotionEvent : Java.Lang.Object
    {
        private MotionEvent(MotionEventActions action, float x, float y)
        {
            Action = action;
            RawX = x;
            RawY = y;
        }

        public MotionEventActions Action { get; }
        public float RawX { get; }
        public float RawY { get; }

        /// <summary>
        /// downTime, eventTime and metaState are dropped, and x and y become RawX and RawY.
        /// Android's MotionEvent keeps the times and meta state as well.
        /// </summary>
        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState)
        {
            return new MotionEvent(action, x, y);
        }
    }

    public class Window : Java.Lang.Object
    {
        private View _decorView;

        /// <summary>The window's top view, the size of the display.</summary>
        public View DecorView
        {
            get
            {
                if (_decorView == null)
                {
                    var metrics = new DisplayMetrics();
                    Display.Default.GetMetrics(metrics);
                    _decorView = new Android.Widget.FrameLayout(Application.Context);
                    _decorView.SetFrame(metrics.WidthPixels, metrics.HeightPixels);
                }
                return _decorView;
            }
        }
    }

    public class Display : Java.Lang.Object
    {
        internal static readonly Display Default = new Display();

        private Display()
        {
        }

        public void GetMetrics(DisplayMetrics outMetrics)
        {
            outMetrics.WidthPixels = 1920;
            outMetrics.HeightPixels = 1200;
            outMetrics.DensityDpi = DisplayMetricsDensity.High;
            outMetrics.Density = 1.5f;
            outMetrics.ScaledDensity = 1.5f;
            outMetrics.Xdpi = 240;
            outMetrics.Ydpi = 240;
        }
    }

    public interface IWindowManager
    {
        Display DefaultDisplay { get; }
    }

    internal sealed class WindowManager : Java.Lang.Object, IWindowManager
    {
        public Display DefaultDisplay => Display.Default;
    }
}

namespace Android.Views.InputMethods
{
    [Flags]
    public enum HideSoftInputFlags
    {
        None = 0,
        ImplicitOnly = 1,
        NotAlways = 2,
    }

    [Flags]
    public enum ShowFlags
    {
        Implicit = 1,
        Forced = 2,
    }

    /// <summary>There is no soft keyboard; nothing is ever shown.</summary>
    public class InputMethodManager : Java.Lang.Object
    {
        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags) => false;

        public void ToggleSoftInput(ShowFlags showFlags, HideSoftInputFlags hideFlags)
        {
        }
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes
    {
        Null = 0,
        ClassText = 1,
        ClassNumber = 2,
        ClassPhone = 3,
        ClassDatetime = 4,
        NumberFlagSigned = 0x1000,
        NumberFlagDecimal = 0x2000,
    }
}

namespace Android.Text.Method
{
    public interface IKeyListener
    {
    }

    public class DigitsKeyListener : Java.Lang.Object, IKeyListener
    {
        private DigitsKeyListener(bool sign, bool @decimal)
        {
            Sign = sign;
            Decimal = @decimal;
        }

        public bool Sign { get; }
        public bool Decimal { get; }

        /// <summary>
        /// Only records the two flags, so no key is ever filtered. On Android this listener accepts
        /// only digits, plus a sign or a decimal point when the flags allow them.
        /// </summary>
        public static DigitsKeyListener GetInstance(bool sign, bool @decimal) => new DigitsKeyListener(sign, @decimal);
    }
}

namespace Android.Widget
{
    public class FrameLayout : Android.Views.ViewGroup
    {
        public FrameLayout(Context context) : base(context)
        {
        }
    }

    public class RelativeLayout : Android.Views.ViewGroup
    {
        public RelativeLayout(Context context) : base(context)
        {
        }

        public class LayoutParams : Java.Lang.Object
        {
        }
    }

    public class TextView : Android.Views.View
    {
        public TextView(Context context) : base(context)
        {
        }

        public string Text { get; set; }

        public InputTypes InputType { get; set; } = InputTypes.ClassText;

        public IKeyListener KeyListener { get; set; }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }
    }

    public class ImageView : Android.Views.View
    {
        public ImageView(Context context) : base(context)
        {
        }
    }

    public class SeekBar : Android.Views.View
    {
        public SeekBar(Context context) : base(context)
        {
        }

        public int Max { get; set; } = 100;

        /// <summary>
        /// Any value is kept as set. Android's SeekBar limits Progress to its range, which ends at
        /// Max.
        /// </summary>
        public int Progress { get; set; }
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1,
    }

    /// <summary>Showing a toast prints its text.</summary>
    public class Toast : Java.Lang.Object
    {
        private readonly string _text;

        private Toast(string text)
        {
            _text = text;
        }

        /// <summary>
        /// The context and the duration are ignored here.
        /// </summary>
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);

        public void Show()
        {
            Console.WriteLine("[toast] " + _text);
        }

        public void Cancel()
        {
        }
    }
}

namespace Android.Webkit
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class JavascriptInterfaceAttribute : Attribute
    {
    }

    public interface IValueCallback
    {
        void OnReceiveValue(Java.Lang.Object value);
    }

    public interface IWebResourceRequest
    {
        Android.Net.Uri Url { get; }
    }

    public enum CacheModes
    {
        Default = -1,
        Normal = 0,
        CacheElseNetwork = 1,
        NoCache = 2,
        CacheOnly = 3,
    }

    public class WebSettings : Java.Lang.Object
    {
        public enum RenderPriority
        {
            Normal = 0,
            High = 1,
            Low = 2,
        }

        public bool JavaScriptEnabled { get; set; }

        public CacheModes CacheMode { get; set; } = CacheModes.Default;

        public void SetAppCacheEnabled(bool flag)
        {
        }

        public void SetRenderPriority(RenderPriority priority)
        {
        }
    }

    public class WebResourceResponse : Java.Lang.Object
    {
        public WebResourceResponse(string mimeType, string encoding, Stream data)
        {
            MimeType = mimeType;
            Encoding = encoding;
            Data = data;
        }

        public string MimeType { get; }
        public string Encoding { get; }
        public Stream Data { get; }
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual void OnPageFinished(WebView view, string url)
        {
        }

        public virtual WebResourceResponse ShouldInterceptRequest(WebView view, IWebResourceRequest request) => null;
    }

    /// <summary>
    /// No browser engine: a page of the app's assets loads when it is there and the client hears
    /// that it has finished; scripts are printed ("[webview] script"), not run.
    /// </summary>
    public class WebView : Android.Views.ViewGroup
    {
        private const string AssetUrl = "file:///android_asset/";
        private const string ScriptUrl = "javascript:";

        public WebView(Context context) : base(context)
        {
        }

        public WebSettings Settings { get; } = new WebSettings();

        public string Url { get; private set; }

        public WebViewClient WebViewClient { get; private set; }

        public static void SetWebContentsDebuggingEnabled(bool enabled)
        {
        }

        public void SetWebViewClient(WebViewClient client) => WebViewClient = client;

        public void AddJavascriptInterface(Java.Lang.Object obj, string interfaceName)
        {
        }

        public void RemoveJavascriptInterface(string interfaceName)
        {
        }

        public void LoadUrl(string url)
        {
            if (url.StartsWith(ScriptUrl))
            {
                EvaluateJavascript(url.Substring(ScriptUrl.Length), null);
                return;
            }
            Url = url;
            // Any URL outside the assets is only stored in Url. It never loads, and the client
            // never hears OnPageFinished for it, whereas Android would load the page and report
            // the finish.
            if (!url.StartsWith(AssetUrl))
                return;
            try
            {
                Context.Assets.Open(url.Substring(AssetUrl.Length)).Dispose();
            }
            catch (Java.IO.FileNotFoundException)
            {
                Console.WriteLine("[webview] no asset " + url);
                return;
            }
            // Loading ends later, on the main thread.
            Xamarin.Forms.Platform.Android.MainLoop.Post(() => WebViewClient?.OnPageFinished(this, url));
        }

        public void EvaluateJavascript(string script, IValueCallback resultCallback)
        {
            Console.WriteLine("[webview] " + script);
            // The callback always gets null here. Android passes the script's result to it as a
            // JSON string.
            resultCallback?.OnReceiveValue(null);
        }
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        private readonly int _argb;

        public Color(int argb)
        {
            _argb = argb;
        }

        public static Color Transparent => new Color(0);

        public static Color DarkGray => new Color(unchecked((int)0xFF444444));

        public byte A => (byte)(_argb >> 24);

        public int ToArgb() => _argb;
    }

    public class Typeface : Java.Lang.Object
    {
        private Typeface(bool bold)
        {
            IsBold = bold;
        }

        public static Typeface Default { get; } = new Typeface(false);

        public static Typeface DefaultBold { get; } = new Typeface(true);

        public static Typeface SansSerif { get; } = new Typeface(false);

        public bool IsBold { get; }
    }

    public class Paint : Java.Lang.Object
    {
        public Color Color { get; set; }

        public float TextSize { get; set; } = 12;

        public Typeface Typeface { get; private set; } = Typeface.Default;

        public Typeface SetTypeface(Typeface typeface)
        {
            Typeface = typeface;
            return typeface;
        }

        /// <summary>A plain estimate: about half the text size per character.</summary>
        public float MeasureText(string text) => (text?.Length ?? 0) * TextSize * 0.55f;
    }

    /// <summary>Nothing is drawn here: the drawing calls are no-ops.</summary>
    public class Canvas : Java.Lang.Object
    {
        public Canvas()
        {
        }

        public Canvas(Bitmap bitmap)
        {
        }

        public void DrawText(string text, float x, float y, Paint paint)
        {
        }

        public void DrawLine(float startX, float startY, float stopX, float stopY, Paint paint)
        {
        }
    }

    /// <summary>A bitmap held by SkiaSharp (RGBA 8888).</summary>
    public sealed class Bitmap : Java.Lang.Object
    {
        private SKBitmap _native;

        internal Bitmap(SKBitmap native)
        {
            _native = native;
        }

        public int Width => Native.Width;

        public int Height => Native.Height;

        public bool IsRecycled => _native == null;

        internal SKBitmap Native => _native ?? throw new InvalidOperationException("Can't use a recycled bitmap");

        public static Bitmap CreateBitmap(int width, int height, Config config)
        {
            CheckSize(width, height);
            return new Bitmap(new SKBitmap(new SKImageInfo(width, height, config.ColorType, SKAlphaType.Premul)));
        }

        /// <summary>colors holds width*height non-premultiplied ARGB values, row by row.</summary>
        public static Bitmap CreateBitmap(int[] colors, int width, int height, Config config)
        {
            CheckSize(width, height);
            if (colors.Length < width * height)
                throw new IndexOutOfRangeException("colors holds fewer than width*height values");
            var pixels = new SKColor[width * height];
            for (var i = 0; i < pixels.Length; i++)
                pixels[i] = new SKColor(unchecked((uint)colors[i]));
            var native = new SKBitmap(new SKImageInfo(width, height, config.ColorType, SKAlphaType.Premul));
            native.Pixels = pixels;
            return new Bitmap(native);
        }

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
        {
            CheckSize(dstWidth, dstHeight);
            var info = new SKImageInfo(dstWidth, dstHeight, src.Native.ColorType, src.Native.AlphaType);
            var scaled = src.Native.Resize(info, filter ? SKFilterQuality.Medium : SKFilterQuality.None);
            return new Bitmap(scaled ?? throw new InvalidOperationException("scaling failed"));
        }

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            // A quality outside 0 to 100 is clamped here, whereas Android's Bitmap.compress throws
            // IllegalArgumentException for it.
            return Native.Encode(stream, format.Format, Math.Clamp(quality, 0, 100));
        }

        public void Recycle()
        {
            _native?.Dispose();
            _native = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Recycle();
        }

        private static void CheckSize(int width, int height)
        {
            if (width <= 0 || height <= 0)
                throw new Java.Lang.IllegalArgumentException("width and height must be > 0");
        }

        public sealed class Config : Java.Lang.Object
        {
            private Config(SKColorType colorType)
            {
                ColorType = colorType;
            }

            public static Config Argb8888 { get; } = new Config(SKColorType.Rgba8888);

            internal SKColorType ColorType { get; }
        }

        public sealed class CompressFormat : Java.Lang.Object
        {
            private CompressFormat(SKEncodedImageFormat format)
            {
                Format = format;
            }

            public static CompressFormat Jpeg { get; } = new CompressFormat(SKEncodedImageFormat.Jpeg);

            public static CompressFormat Png { get; } = new CompressFormat(SKEncodedImageFormat.Png);

            public static CompressFormat Webp { get; } = new CompressFormat(SKEncodedImageFormat.Webp);

            internal SKEncodedImageFormat Format { get; }
        }
    }

    public class BitmapFactory : Java.Lang.Object
    {
        /// <summary>Decodes an encoded image (JPEG, PNG, ...) to an RGBA 8888 bitmap; null when the data is no image.</summary>
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            var bytes = new byte[length];
            Buffer.BlockCopy(data, offset, bytes, 0, length);
            using (var codec = SKCodec.Create(new SKMemoryStream(bytes)))
            {
                if (codec == null)
                    return null;
                var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
                var native = SKBitmap.Decode(codec, info);
                return native == null ? null : new Bitmap(native);
            }
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
    }

    public class GradientDrawable : Drawable
    {
        public int Color { get; private set; }

        public void SetColor(int argb) => Color = argb;
    }
}

namespace Android.Graphics.Drawables.Shapes
{
    // Imported by the renderers; no member is called.
    public abstract class Shape : Java.Lang.Object
    {
    }
}

namespace AndroidX.AppCompat.Widget
{
    public class AppCompatButton : Android.Widget.Button
    {
        public AppCompatButton(Context context) : base(context)
        {
        }
    }
}

namespace AndroidX.AppCompat.View.Menu
{
    // Imported by MyMasterDetailPageRenderer.cs; no member is called.
    public class MenuBuilder : Java.Lang.Object
    {
    }
}

namespace Google.Android.Material.BottomNavigation
{
    // Imported by MyMasterDetailPageRenderer.cs; no member is called.
    public class BottomNavigationView : global::Android.Widget.FrameLayout
    {
        public BottomNavigationView(Context context) : base(context)
        {
        }
    }
}
