// Stand-in for the Rg.Plugins.Popup package (not served here): a popup stack over the Forms page.
// Push lays the popup over the main page and runs its Appearing lifecycle; pop runs Disappearing.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Services
{
    public class PopupNavigation
    {
        readonly List<PopupPage> _stack = new List<PopupPage>();

        public static PopupNavigation Instance { get; } = new PopupNavigation();

        public IReadOnlyList<PopupPage> PopupStack
        {
            get
            {
                lock (_stack)
                {
                    return _stack.ToArray();
                }
            }
        }

        /// <summary>
        /// The animate argument is ignored in this stub, so the popup appears at once; the package
        /// animates a pushed popup unless animate is false.
        /// </summary>
        public Task PushAsync(PopupPage page, bool animate = true)
        {
            if (page == null)
            {
                throw new ArgumentNullException(nameof(page));
            }
            return OnMainThread(() =>
            {
                lock (_stack)
                {
                    if (_stack.Contains(page))
                    {
                        throw new InvalidOperationException($"{page.GetType().Name} is already in the popup stack");
                    }
                    _stack.Add(page);
                }
                Console.WriteLine($"[popup] {page.GetType().Name}");
                // Parented to the application so app resources and Application.PageAppearing reach it.
                Application app = Application.Current;
                page.Parent = app;
                Page mainPage = app?.MainPage;
                if (mainPage != null && mainPage.Width > 0 && mainPage.Height > 0)
                {
                    page.Layout(new Rectangle(0, 0, mainPage.Width, mainPage.Height));
                }
                ((IPageController)page).SendAppearing();
            });
        }

        /// <summary>
        /// The animate argument is ignored here too, so the popup closes with no animation.
        /// </summary>
        public Task PopAsync(bool animate = true)
        {
            return OnMainThread(() =>
            {
                PopupPage page;
                lock (_stack)
                {
                    if (_stack.Count == 0)
                    {
                        return;
                    }
                    page = _stack[_stack.Count - 1];
                    _stack.RemoveAt(_stack.Count - 1);
                }
                Console.WriteLine($"[popup] closed {page.GetType().Name}");
                ((IPageController)page).SendDisappearing();
                page.Parent = null;
            });
        }

        // Runs the action on the Forms main thread (inline when already there, or before Forms is
        // started) and completes when it has run.
        static Task OnMainThread(Action action)
        {
            bool invokeRequired;
            try
            {
                invokeRequired = Device.IsInvokeRequired;
            }
            catch (InvalidOperationException)
            {
                invokeRequired = false;
            }
            if (!invokeRequired)
            {
                action();
                return Task.CompletedTask;
            }
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    action();
                    done.SetResult(true);
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            return done.Task;
        }
    }
}
