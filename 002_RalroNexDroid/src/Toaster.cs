/*
 * Shows long or short Android toasts through one static Toast shared by all instances. Each call
 * cancels the toast still showing before displaying the new one, so messages replace each other
 * instead of queueing.
 */
using System;
using Android.App;
using Android.Widget;
using RalroNex.Interfaces;

namespace RalroNex.Droid
{
	public class Toaster : IToaster
    {
        private static Toast _toaster;

		public void LongAlert(String message)
        {
            _toaster?.Cancel();
            _toaster = Toast.MakeText(Application.Context, message, ToastLength.Long);
            _toaster?.Show();
        }

        public void ShortAlert(String message)
        {
            _toaster?.Cancel();
            _toaster = Toast.MakeText(Application.Context, message, ToastLength.Short);
            _toaster?.Show();
        }
    }
}
