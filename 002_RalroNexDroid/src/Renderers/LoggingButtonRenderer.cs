using System;
using NLog;
using Xamarin.Forms.Platform.Android.AppCompat;

[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.Button), typeof(RalroNex.Droid.Renderers.LoggingButtonRenderer))]
namespace RalroNex.Droid.Renderers
{

	public class LoggingButtonRenderer : ButtonRenderer
	{
		private string _automationId;
		private EventHandler _clickHandler;
		private readonly global::NLog.Logger _logger = LogManager.GetCurrentClassLogger();

		protected override void OnElementChanged(Xamarin.Forms.Platform.Android.ElementChangedEventArgs<Xamarin.Forms.Button> e)
		{
			base.OnElementChanged(e);

			if (Control == null) { return; }
			if (e?.OldElement == null && e?.NewElement == null) { return; }

			// The old element's AutomationId is preferred when there is one.
			_automationId = e.OldElement == null ? e.NewElement?.AutomationId : e.OldElement?.AutomationId;

			// A new handler replaces the previous one on each element change, bound to the NewElement of
			// its own call. Exceptions, including a null element, are swallowed.
			if (_clickHandler != null) { Control.Click -= _clickHandler; }
			_clickHandler = (sender, args) =>
			{
				try
				{
					//sends a click message to the subscribed button handler (useful to remind buttons of state)
					e.NewElement.SendClicked();

					_logger.Log(LogLevel.Info, "{AutomationId}", _automationId);
				}
				catch (Exception)
				{
					//this is just a button click, don't crash the app because of logging failure
				}
			};
			Control.Click += _clickHandler;
		}
	}
}
