/*
 * Keeps a lock-guarded list of log entries fed by the log window service and renders it as an HTML
 * page for a web view. The purge callback empties the list and starts a replay, during which fed
 * entries are only collected. The refresh callback ends the replay and draws once. Outside a
 * replay, each fed entry redraws the whole table. The list and the replay flag share one lock, and
 * the page source is replaced on the main thread.
 */
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Windows.Input;
using RalroNex.Interfaces;
using RalroNex.Services.Messages;
using RalroNex.ViewModels.Interfaces;
using Xamarin.Forms;

namespace RalroNex.ViewModels
{
    /// <summary>
    /// The log window: the entries LogWindowService passes on (already above Debug), shown newest
    /// first as an HTML table. A feed start purges, replays the kept entries and then refreshes, so
    /// the page is rebuilt once per replay and then once per new entry.
    /// </summary>
    public class LogWindowViewModel : BaseViewModel, ILogWindowViewModel
    {
        private readonly ILogWindowService _service;
        /// <summary>
        /// Oldest entry first. Every callback locks this list, and the same lock also covers
        /// _replaying.
        /// </summary>
        private readonly List<MsgLog> _entries = new List<MsgLog>();
        /// <summary>
        /// True from a purge until the next refresh. While it is set, fed entries are stored
        /// without a redraw.
        /// </summary>
        private bool _replaying;
        private HtmlWebViewSource _htmlViewSource;

        public LogWindowViewModel()
        {
            // The view gets an empty table to show before the first feed arrives.
            _htmlViewSource = new HtmlWebViewSource { Html = BuildHtml(new List<MsgLog>()) };
            // GlobalInstance makes every resolve return the one shared service rather than a new
            // one.
            _service = DependencyService.Get<ILogWindowService>(DependencyFetchTarget.GlobalInstance);
            _service.OnLogWindowPurge(OnPurge);
            _service.OnLogWindowFeed(OnFeed);
            _service.OnRefreshLogWindow(OnRefresh);

            // A new feed start replays the feeder's kept entries.
            RefreshLog = new Command(() => _service.StartLogWindowFeed());
        }

        public HtmlWebViewSource HtmlViewSource
        {
            get => _htmlViewSource;
            private set
            {
                _htmlViewSource = value;
                OnPropertyChanged();
            }
        }

        public ICommand RefreshLog { get; private set; }

        private void OnPurge()
        {
            lock (_entries)
            {
                _entries.Clear();
                _replaying = true;
            }
        }

        private void OnFeed(MsgLog entry)
        {
            bool show;
            lock (_entries)
            {
                _entries.Add(entry);
                // The flag is read under the lock, but drawing happens after the lock is released.
                show = !_replaying;
            }
            if (show)
            {
                Show();
            }
        }

        private void OnRefresh()
        {
            lock (_entries)
            {
                _replaying = false;
            }
            Show();
        }

        private void Show()
        {
            string html;
            lock (_entries)
            {
                html = BuildHtml(_entries);
            }
            // The HTML is built under the lock on the calling thread. Only the property assignment
            // the binding sees is posted to the main thread.
            Device.BeginInvokeOnMainThread(() => HtmlViewSource = new HtmlWebViewSource { Html = html });
        }

        private static string BuildHtml(IList<MsgLog> entries)
        {
            var html = new StringBuilder();
            html.Append("<html><head><meta charset=\"utf-8\"/><style>")
                .Append("body{font-family:monospace;font-size:12px;margin:0}")
                .Append("td{padding:1px 6px;vertical-align:top;white-space:nowrap}")
                .Append("td.m{white-space:normal}")
                .Append(".Fatal,.Error{color:#C00000}.Warn{color:#B06000}")
                .Append("</style></head><body><table>");
            // Walking the list backwards puts the newest entry in the first row.
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                MsgLog entry = entries[i];
                // Only the sender's type name is shown, and a null sender gives an empty cell.
                string sender = entry.Sender == null ? "" : entry.Sender.GetType().Name;
                // The row class is the severity name, which the style sheet colours for Fatal,
                // Error and Warn. The sender and message cells are HTML-encoded, and a null
                // message gives an empty cell.
                html.Append("<tr class=\"").Append(entry.Severity).Append("\">")
                    .Append("<td>").Append(entry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append("</td>")
                    .Append("<td>").Append(entry.Severity).Append("</td>")
                    .Append("<td>").Append(WebUtility.HtmlEncode(sender)).Append("</td>")
                    .Append("<td class=\"m\">").Append(WebUtility.HtmlEncode(entry.Message ?? "")).Append("</td>")
                    .Append("</tr>");
            }
            html.Append("</table></body></html>");
            return html.ToString();
        }
    }
}
