using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DotNetPluginCommon;
using Microsoft.Win32;

namespace RalnoVio
{
    // The chat window.  It opens at once with a hint that the model is being
    // questioned; "انصراف" (cancel) stops that wait, and afterwards it only closes.
    // Once the question has been answered the window turns into a follow-up-question
    // chat: every exchange stays in the conversation history and the whole
    // conversation is shown and saved as one HTML page.  A follow-up question
    // re-processes the report, so it costs money; that is said on the window.
    internal sealed class AIResultForm : Form
    {
        /// <summary>
        /// Kept so the first question can still be asked from OnShown, where the window is already
        /// visible.
        /// </summary>
        private readonly string _firstQuestion;
        private readonly Func<string, CancellationToken, Task<AIChatResult>> _work;
        private readonly List<AITurn> _turns = new List<AITurn>();

        private readonly WebBrowser _browser;
        private readonly Panel _loadingPanel;
        private readonly Label _lblWaiting;
        private readonly Label _lblElapsed;
        private readonly ProgressBar _progress;
        private readonly Button _btnClose;
        private readonly Button _btnSave;
        private readonly Button _btnPrint;
        private readonly Button _btnCopy;
        private readonly Panel _followPanel;
        private readonly Label _lblFollow;
        private readonly TextBox _txtFollow;
        private readonly Button _btnFollow;
        private readonly System.Windows.Forms.Timer _timer;

        /// <summary>
        /// Starts filled so that closing before the first Ask still has a source to cancel; Ask
        /// replaces it for every question.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        private DateTime _startedAt;
        private string _pageHtml;
        private string _model = "";
        private bool _busy;
        private bool _anySuccess;
        private const string FollowHint =
            "پرسش پیگیری (هر پرسش گزارش را دوباره پردازش می\u200Cکند و هزینه دارد):";

        public AIResultForm(string question, Func<string, CancellationToken, Task<AIChatResult>> work)
        {
            _firstQuestion = question ?? "";
            _work = work;
            // Raises the host's own browser emulation level (needs no elevation)
            // so the page renders in a modern mode.
            EnableModernBrowserRendering();

            Text = "پاسخ هوش مصنوعی";
            Font = new Font("Tahoma", 9F);
            RightToLeft = RightToLeft.Yes;
            StartPosition = FormStartPosition.CenterScreen;
            ApplyHostIcon();
            ClientSize = new Size(1000, 700);
            MinimumSize = new Size(640, 420);

            _browser = new WebBrowser { Dock = DockStyle.Fill, ScriptErrorsSuppressed = true,
                AllowWebBrowserDrop = false, Visible = false };
            // Nothing may replace this window: links stay inert, and about: stays
            // allowed so DocumentText can load the page.
            _browser.Navigating += delegate(object s, WebBrowserNavigatingEventArgs e)
            { if (e.Url.Scheme != "about") e.Cancel = true; };
            _browser.NewWindow += delegate(object s, CancelEventArgs e) { e.Cancel = true; };
            _browser.DocumentCompleted += delegate { ScrollToLatest(); };

            // Waiting state: centred message + elapsed seconds + progress bar.
            _loadingPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            Panel center = new Panel { Size = new Size(440, 110), Anchor = AnchorStyles.None };
            _lblWaiting = new Label { Text = "در حال تحلیل گزارش توسط هوش مصنوعی…",
                Font = new Font("Tahoma", 11F), AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
                RightToLeft = RightToLeft.Yes, Dock = DockStyle.Top, Height = 36 };
            _progress = new ProgressBar { Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30, Dock = DockStyle.Top, Height = 14 };
            _lblElapsed = new Label { Text = "", ForeColor = SystemColors.GrayText, AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter, RightToLeft = RightToLeft.Yes,
                Dock = DockStyle.Top, Height = 30 };
            center.Controls.Add(_lblElapsed);
            center.Controls.Add(_progress);
            center.Controls.Add(_lblWaiting);
            _loadingPanel.Controls.Add(center);
            _loadingPanel.Resize += delegate
            { center.Location = new Point(
                Math.Max(0, (_loadingPanel.ClientSize.Width - center.Width) / 2),
                Math.Max(0, (_loadingPanel.ClientSize.Height - center.Height) / 2 - 20)); };

            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54,
                Padding = new Padding(10, 8, 10, 6), FlowDirection = FlowDirection.RightToLeft,
                RightToLeft = RightToLeft.No, WrapContents = false };
            _btnClose = NewButton("انصراف");
            _btnClose.Click += delegate { CloseOrCancel(); };
            _btnSave = NewButton("ذخیره");
            _btnSave.Click += delegate { SavePage(); };
            _btnPrint = NewButton("چاپ");
            _btnPrint.Click += delegate { _browser.ShowPrintPreviewDialog(); };
            _btnCopy = NewButton("کپی متن");
            _btnCopy.Click += delegate { CopyText(); };
            _btnSave.Enabled = _btnPrint.Enabled = _btnCopy.Enabled = false;
            // With the flow right-to-left the first button added is the rightmost,
            // so انصراف stands rightmost of all.
            buttons.Controls.Add(_btnClose);
            buttons.Controls.Add(_btnSave);
            buttons.Controls.Add(_btnPrint);
            buttons.Controls.Add(_btnCopy);

            // Follow-up area: a note that states the cost, with the question box and
            // the send button — hidden until the first answer arrives.
            _followPanel = new Panel { Dock = DockStyle.Bottom, Height = 62,
                Padding = new Padding(10, 4, 10, 6), Visible = false };
            _lblFollow = new Label { Text = FollowHint, Dock = DockStyle.Top, Height = 22,
                AutoSize = false, TextAlign = ContentAlignment.MiddleRight,
                RightToLeft = RightToLeft.Yes };
            _btnFollow = new Button { Text = "ارسال", Dock = DockStyle.Left, Width = 90,
                RightToLeft = RightToLeft.Yes, UseVisualStyleBackColor = true };
            _btnFollow.Click += delegate { AskFollowUp(); };
            _txtFollow = new TextBox { Dock = DockStyle.Fill, RightToLeft = RightToLeft.Yes,
                MaxLength = 2000 };
            _txtFollow.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Shift+Enter does not send, and SuppressKeyPress keeps the Enter key from
                // reaching the box.
                if (e.KeyCode == Keys.Return && !e.Shift)
                { e.SuppressKeyPress = true; AskFollowUp(); }
            };
            Panel askRow = new Panel { Dock = DockStyle.Fill };
            askRow.Controls.Add(_txtFollow);            // Fill first …
            askRow.Controls.Add(_btnFollow);           //  … then the button docked on the left, the box filling the rest.
            _followPanel.Controls.Add(askRow);
            _followPanel.Controls.Add(_lblFollow);

            // Docking runs from the last control added to the first, so the buttons take the
            // bottom edge, the follow-up area sits above them, and the two Fill controls share
            // what is left; only one of them is visible at a time.
            Controls.Add(_browser);
            Controls.Add(_loadingPanel);
            Controls.Add(_followPanel);
            Controls.Add(buttons);
            // Esc clicks انصراف as well, so it follows the same cancel-or-close rule.
            CancelButton = _btnClose;

            _timer = new System.Windows.Forms.Timer { Interval = 1000 };
            _timer.Tick += delegate
            {
                // Counts whole seconds since the current question started, in Persian digits, so
                // 75 seconds reads ۷۵. Before any turn exists it goes on the waiting panel, and
                // later it goes on the follow-up note, only while a question is waiting.
                string elapsed = "زمان سپری\u200Cشده: " + ToPersianDigits((int)(DateTime.Now - _startedAt).TotalSeconds) + " ثانیه";
                if (_turns.Count == 0) _lblElapsed.Text = elapsed;
                else if (_busy) _lblFollow.Text = "در حال دریافت پاسخ… " + elapsed;
            };
        }

        private void ApplyHostIcon()
        {
            try
            {
                // The host program's own icon; when it cannot be read the window shows no icon.
                Icon icon = Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule.FileName);
                if (icon != null) { Icon = icon; return; }
            }
            catch (Exception) { }
            ShowIcon = false;
        }

        private static Button NewButton(string text)
        {
            return new Button { Text = text, Size = new Size(90, 28), RightToLeft = RightToLeft.Yes,
                UseVisualStyleBackColor = true };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The awaits need a synchronization context to resume on.
            if (SynchronizationContext.Current == null)
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Ask(_firstQuestion);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // No network read outlives this window: stop the wait, then let go.
            _cts.Cancel();
            _timer.Stop();
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }

        // After the first answer "انصراف" only stops a new question that is waiting;
        // otherwise the window just goes.
        private void CloseOrCancel()
        {
            // Before the first answer Close is enough, because OnFormClosing cancels the pending
            // wait.
            if (_busy && _turns.Count > 0) _cts.Cancel(); else Close();
        }

        private void AskFollowUp()
        {
            // One question at a time: Ask replaces _cts, so a second Ask would leave the first
            // request out of reach of cancel and close.
            if (_busy) return;
            string q = _txtFollow.Text.Trim();
            if (q.Length == 0) return;
            _txtFollow.Clear();
            Ask(q);
        }

        private async void Ask(string question)
        {
            // "first" means no turn is recorded yet; a failed turn is recorded too, so after a
            // failed first question every later one is a follow-up.
            bool first = _turns.Count == 0;
            AITurn turn = new AITurn { Question = question };
            // A cancelled source cannot be reused, so each question gets its own, and
            // OnFormClosing cancels whichever is current.
            _cts = new CancellationTokenSource();
            CancellationToken ct = _cts.Token;
            _busy = true;
            _startedAt = DateTime.Now;
            _timer.Start();
            if (!first) // a follow-up keeps the conversation above; use the follow-up area
            {
                _txtFollow.Enabled = _btnFollow.Enabled = false;
                _btnClose.Text = "انصراف پرسش";
            }
            bool success = false;
            try
            {
                AIChatResult result = await _work(question, ct);
                turn.Content = result.Content;
                turn.Truncated = result.Truncated;
                turn.BalanceNote = result.BalanceNote;
                if (!string.IsNullOrEmpty(result.Model)) _model = result.Model; // the model that really answered
                success = true;
            }
            catch (OperationCanceledException) // "انصراف": keep the conversation as it was
            {
                // A first question can only be cancelled by closing, so there is nothing left to
                // show.
                if (IsDisposed || Disposing || first) return;
                EndBusy();
                _txtFollow.Text = question; // the question is still worth asking again
                return;
            }
            catch (AIException ex)
            {
                // Newlines become spaces so the entry stays on one log line.
                AILog.Error("Request failed: " + ex.Message.Replace("\n", " "), null);
                turn.ErrorMessage = ex.Message;
            }
            catch (Exception ex)
            {
                AILog.Error("Unexpected error", ex);
                turn.ErrorMessage = "خطای غیرمنتظره: " + ex.Message;
                turn.ErrorDetails = ex.ToString();
            }
            // The window may have been closed during the await without the request being
            // cancelled.
            if (IsDisposed || Disposing) return; // a closed window must not be touched
            try
            {
                // Failed turns stay in the history, so the page shows the error in its place in
                // the conversation.
                _turns.Add(turn);
                if (success) _anySuccess = true;
                EndBusy();
                if (!success) _txtFollow.Text = question; // the failed question is worth asking again
                // The whole page is rebuilt from every turn; _model is the last model name the
                // service reported.
                _pageHtml = AIReportHtml.BuildPage(_turns, _model);
                // Save, print and copy stay off until at least one answer has succeeded, so a page
                // holding only errors cannot be saved.
                _btnSave.Enabled = _btnPrint.Enabled = _btnCopy.Enabled = _anySuccess;
                _loadingPanel.Visible = false;
                _followPanel.Visible = true;
                _browser.Visible = true;
                // DocumentText loads through about:, which the Navigating handler allows.
                _browser.DocumentText = _pageHtml;
                _txtFollow.Focus();
            }
            catch (Exception ex) // builder/render bug: still surface it on the window
            {
                AILog.Error("Showing the answer failed", ex);
                LanlafenMessageBox.Show(this, ex.ToString(), Text, MessageBoxButtons.OK);
            }
        }

        private void EndBusy()
        {
            _busy = false;
            _timer.Stop();
            _btnClose.Text = "بستن";
            _lblFollow.Text = FollowHint;
            _txtFollow.Enabled = _btnFollow.Enabled = true;
        }

        // Brings the latest turn (the element with id "last") into view; a page
        // without it is left as it is.
        private void ScrollToLatest()
        {
            try
            {
                HtmlElement last = _browser.Document != null ? _browser.Document.GetElementById("last") : null;
                if (last != null) last.ScrollIntoView(true);
            }
            catch (Exception) { }
        }

        private void CopyText()
        {
            try
            {
                string text = _browser.Document != null && _browser.Document.Body != null
                    ? _browser.Document.Body.InnerText : null;
                // A blank page leaves the clipboard as it was.
                if (!string.IsNullOrWhiteSpace(text)) Clipboard.SetText(text.Trim());
            }
            catch (Exception ex)
            {
                LanlafenMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK);
            }
        }

        private void SavePage()
        {
            if (_pageHtml == null) return;
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "ذخیرهٔ پاسخ هوش مصنوعی";
                dialog.RestoreDirectory = true;
                dialog.Filter = "HTML (*.html)|*.html";
                // Local time as year-month-day, then hour-minute on a 24-hour clock.
                dialog.FileName = "AI-" + DateTime.Now.ToString("yyyyMMdd-HHmm");
                dialog.DefaultExt = "html";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // UTF-8 without a byte-order mark.
                    File.WriteAllText(dialog.FileName, _pageHtml, new UTF8Encoding(false));
                }
                catch (Exception ex)
                {
                    LanlafenMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK);
                }
            }
        }

        private static string ToPersianDigits(int number)
        {
            char[] chars = number.ToString().ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (chars[i] >= '0' && chars[i] <= '9') chars[i] = (char)('\u06F0' + (chars[i] - '0'));
            return new string(chars);
        }

        // The WebBrowser control runs in IE7 mode unless the program opts in.
        // FEATURE_BROWSER_EMULATION needs no admin rights: it is read per executable,
        // from the current user's part of the Registry.
        private static void EnableModernBrowserRendering()
        {
            try
            {
                string exe = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(
                    @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION"))
                    if (key != null && key.GetValue(exe) == null)
                        key.SetValue(exe, 11001, RegistryValueKind.DWord);
            }
            catch (Exception) { }
        }
    }
}
