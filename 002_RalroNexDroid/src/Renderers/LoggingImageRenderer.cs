/*
 * Logs the automation ID of every Forms Image when a touch starts on it, through NLog. The ID is
 * captured when the element is attached. Touch interception is left to the base renderer.
 */
using System;
using NLog;
using Xamarin.Forms.Platform.Android;
using AndroidImage = Android.Widget.ImageView;


[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.Image), typeof(RalroNex.Droid.Renderers.LoggingImageRenderer))]
namespace RalroNex.Droid.Renderers
{
	public class LoggingImageRenderer : ImageRenderer
	{
		private string _automationId;
		private readonly global::NLog.Logger _logger = LogManager.GetCurrentClassLogger();

		protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Image> e)
		{
			base.OnElementChanged(e);

			if (Control == null) { return; }
			if (e?.NewElement == null) { return; }

			// The ID is kept from the newest element so the touch logging below can report it.
			_automationId = e.NewElement.AutomationId;
		}

		public override bool OnInterceptTouchEvent(global::Android.Views.MotionEvent ev)
		{
			try
			{
				// Only the Down action is logged, so each touch gesture produces one entry.
				if (ev != null && ev.Action == global::Android.Views.MotionEventActions.Down)
				{
					_logger.Log(LogLevel.Info, "{AutomationId}", _automationId);
				}
			}
			catch (Exception)
			{
				//this is just a button click, don't crash the app because of logging failure
			}

			// Returning the base result means logging never changes whether touches are
			// intercepted.
			return base.OnInterceptTouchEvent(ev);
		}	
	}
}
