// Stand-in for the Acr.UserDialogs package (not served here): dialogs print their text, and a
// question takes its answer from the answer queue the Forms alerts use (DialogAnswers in the
// Android stand-in), the cancel choice when none is queued.
using System;
using System.Threading.Tasks;
using Xamarin.Forms.Platform.Android;

namespace Acr.UserDialogs
{
    public static class UserDialogs
    {
        public static IUserDialogs Instance { get; } = new UserDialogsImpl();

        // Dialogs need no activity here; they go to stdout and the answer queue.
        public static void Init(object activity)
        {
        }
    }

    public interface IUserDialogs
    {
        IProgressDialog Loading(string title = null, Action onCancel = null, string cancelText = null, bool show = true, MaskType? maskType = null);

        Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null);

        Task<bool> ConfirmAsync(ConfirmConfig config);
    }

    public interface IProgressDialog : IDisposable
    {
        string Title { get; set; }

        bool IsShowing { get; }

        void Show();

        void Hide();
    }

    public class ConfirmConfig
    {
        public string Title { get; set; }

        public string Message { get; set; }

        public string OkText { get; set; } = "OK";

        public string CancelText { get; set; } = "Cancel";
    }

    public enum MaskType
    {
        None,
        Clear,
        Black,
        Gradient
    }

    class UserDialogsImpl : IUserDialogs
    {
        public IProgressDialog Loading(string title = null, Action onCancel = null, string cancelText = null, bool show = true, MaskType? maskType = null)
        {
            var dialog = new ProgressDialog(title);
            if (show)
            {
                dialog.Show();
            }
            return dialog;
        }

        public Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null)
        {
            var config = new ConfirmConfig { Message = message, Title = title };
            if (okText != null)
            {
                config.OkText = okText;
            }
            if (cancelText != null)
            {
                config.CancelText = cancelText;
            }
            return ConfirmAsync(config);
        }

        public Task<bool> ConfirmAsync(ConfirmConfig config)
        {
            // Without a cancel text the dialog has only the OK button.
            string cancel = string.IsNullOrEmpty(config.CancelText) ? config.OkText : config.CancelText;
            Console.WriteLine($"[confirm] {config.Title}: {config.Message} [{config.OkText}|{config.CancelText}]");
            string answer = DialogAnswers.Next(cancel);
            return Task.FromResult(answer == config.OkText);
        }
    }

    // A loading dialog asks nothing, so it takes no answer from the queue; it only prints.
    class ProgressDialog : IProgressDialog
    {
        string _title;

        public ProgressDialog(string title)
        {
            _title = title;
        }

        public string Title
        {
            get => _title;
            set
            {
                if (value != _title)
                {
                    _title = value;
                    if (IsShowing)
                    {
                        Console.WriteLine($"[loading] {Trimmed(_title)}");
                    }
                }
            }
        }

        public bool IsShowing { get; private set; }

        public void Show()
        {
            if (!IsShowing)
            {
                IsShowing = true;
                Console.WriteLine($"[loading] {Trimmed(_title)}");
            }
        }

        public void Hide()
        {
            if (IsShowing)
            {
                IsShowing = false;
                Console.WriteLine("[loading] closed");
            }
        }

        public void Dispose()
        {
            Hide();
        }

        static string Trimmed(string text) => text?.Trim() ?? string.Empty;
    }
}
