/*
 * Provides visual and audio effects for the current Android activity, plus screen capture.
 * FadeView and FlashView run 250 ms AnimationX effects on the activity's root decor view.
 * PlayShutterSound plays the camera shutter click only when the ringer is in normal mode.
 * CaptureScreenshotAsync starts a callback-based capture and polls a flag until the callback
 * finishes. It then returns the frame as JPEG bytes, or null if the capture or compression failed.
 */
using Android.Media;
using Android.Views;
using RalroNex.Interfaces;
using RommanSabbir.AnimationXLib;
using System;
using Xamarin.Essentials;
using System.Threading.Tasks;
using System.IO;
using Debug = System.Diagnostics.Debug;

[assembly: Xamarin.Forms.Dependency(typeof(RalroNex.Droid.MediaService))]
namespace RalroNex.Droid
{
    public class MediaService : IMediaService
    {
        public void FadeView()
        {
            var decView = Platform.CurrentActivity.Window?.DecorView.RootView;
            
            // The null-conditional calls skip the animation when the window or its decor view is
            // missing.
            decView?.AnimationXFade(animType: "FADE_IN", duration: 250);
        }

        public void FlashView()
        {
            var decView = Platform.CurrentActivity.Window?.DecorView.RootView;

           decView?.AnimationXAttention(animType: "ATTENTION_FLASH", duration: 250);
        }

        public void PlayShutterSound()
        {
            var audio = (AudioManager)Platform.CurrentActivity.GetSystemService(global::Android.Content.Context.AudioService);
            // Silent and vibrate modes produce no sound; a null AudioManager is skipped the same
            // way.
            if (audio != null && audio.RingerMode == RingerMode.Normal)
            {
                // A fresh MediaActionSound is created and loaded on every call before playing.
                var sound = new MediaActionSound();
                sound.Load(MediaActionSoundType.ShutterClick);
                sound.Play(MediaActionSoundType.ShutterClick);
            }
        }

        public async Task<byte[]> CaptureScreenshotAsync()
        {
            using (ScreenshotHelper helper = new  ScreenshotHelper (Platform.CurrentActivity.Window?.DecorView.RootView, Platform.CurrentActivity))
            {
                byte[] buffer = null;
                // Set to false in the callback's finally block, so the polling loop below ends
                // even when compression throws.
                bool wait = true;
                helper.Capture((bm) =>
                {
                    try
                    {
                        if (!helper.Error)
                        {
                            using (MemoryStream ms = new MemoryStream())
                            {
                                // JPEG at quality 75 out of 100.
                                bm.Compress(global::Android.Graphics.Bitmap.CompressFormat.Jpeg, 75, ms);
                                buffer = ms.ToArray();
                            }
                        }
                    }
                    catch (Exception)
                    {                        
                        //Don't crash the app because of capper failure
                    }
                    finally
                    {
                        wait = false;
                    }
                });

                while (wait)
                {
                    //We can't block in Android (it will block for everything and stop the main activity too, not just the async task). 
                    //All activities will become white, as it will stop garbage collector for very big object capture.
                    await Task.Delay(10);
                }

                // Stays null when the helper reports an error or compression throws.
                return buffer;
            }
        }
    }
}
