/*
 * Builds the question dialog of "Ask AI". The caller sets BalanceLoader and RecentQuestions, fills
 * the report panel with ShowReportInfo or ShowReportProblem, shows the form, and reads Prompt once
 * it closes with OK. The send button starts disabled and becomes usable only while the question
 * box holds non-blank text, so an OK result always comes with a question. The balance is fetched
 * in the background after the form is shown and goes into its own label at the bottom.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalnoVio
{
    // The question dialog of "Ask AI": the question box with the recent questions, what of the
    // report will be sent, and the account balance. ارسال confirms the question.
    internal sealed class AskAIPrompt : Form
    {
        private readonly TextBox _txtQuestion;
        private readonly ComboBox _cmbRecent;
        private readonly Label _lblReport;
        private readonly Label _lblBalance;
        private readonly Button _btnSend;

        /// <summary>
        /// Started once the dialog is shown; its text follows "اعتبار حساب: ". Not set: no
        /// balance line.
        /// </summary>
        public Func<Task<string>> BalanceLoader { get; set; }

        public AskAIPrompt()
        {
            Text = "پرسش از هوش مصنوعی";
            Font = new Font("Tahoma", 9F);
            RightToLeft = RightToLeft.Yes;
            StartPosition = FormStartPosition.CenterScreen;
            ShowIcon = false;
            ShowInTaskbar = false;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new Size(600, 420);
            MinimumSize = new Size(480, 360);

            Label lblQuestion = new Label { Text = "پرسش خود را دربارهٔ گزارش بنویسید:", Dock = DockStyle.Top,
                Height = 24, AutoSize = false, TextAlign = ContentAlignment.MiddleRight };
            _cmbRecent = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList,
                RightToLeft = RightToLeft.Yes, Enabled = false };
            // Choosing an entry overwrites the question box, which fires TextChanged and so
            // enables send. The check skips the -1 index that the list has when nothing is
            // selected.
            _cmbRecent.SelectedIndexChanged += delegate
            {
                if (_cmbRecent.SelectedIndex >= 0) _txtQuestion.Text = (string)_cmbRecent.SelectedItem;
            };
            Label lblRecent = new Label { Text = "پرسش\u200Cهای اخیر:", Dock = DockStyle.Top, Height = 22,
                AutoSize = false, TextAlign = ContentAlignment.MiddleRight };
            // MaxLength limits typing and pasting to 2000 characters.
            _txtQuestion = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical,
                RightToLeft = RightToLeft.Yes, MaxLength = 2000 };
            _lblReport = new Label { Dock = DockStyle.Bottom, Height = 96, AutoSize = false,
                Padding = new Padding(0, 6, 0, 0), TextAlign = ContentAlignment.TopRight };
            _lblBalance = new Label { Dock = DockStyle.Bottom, Height = 24, AutoSize = false,
                TextAlign = ContentAlignment.MiddleRight, ForeColor = SystemColors.GrayText, Visible = false };

            // With FlowDirection.RightToLeft, the first button added, send, sits at the right edge
            // and cancel sits to its left. The panel itself keeps RightToLeft.No.
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44,
                Padding = new Padding(0, 6, 0, 0), FlowDirection = FlowDirection.RightToLeft,
                RightToLeft = RightToLeft.No, WrapContents = false };
            // DialogResult.OK closes the modal dialog when this button is clicked. The button
            // starts disabled, so an empty dialog cannot be confirmed until the handler below
            // enables it.
            _btnSend = new Button { Text = "ارسال", Size = new Size(90, 28), RightToLeft = RightToLeft.Yes,
                DialogResult = DialogResult.OK, Enabled = false, UseVisualStyleBackColor = true };
            Button btnCancel = new Button { Text = "انصراف", Size = new Size(90, 28), RightToLeft = RightToLeft.Yes,
                DialogResult = DialogResult.Cancel, UseVisualStyleBackColor = true };
            buttons.Controls.Add(_btnSend);
            buttons.Controls.Add(btnCancel);
            _txtQuestion.TextChanged += delegate { _btnSend.Enabled = !string.IsNullOrWhiteSpace(_txtQuestion.Text); };

            // Docking runs from the last control added to the first, so the question box fills
            // what the others leave.
            Panel body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 8, 12, 4) };
            body.Controls.Add(_txtQuestion);
            body.Controls.Add(lblQuestion);
            body.Controls.Add(_cmbRecent);
            body.Controls.Add(lblRecent);
            body.Controls.Add(_lblReport);
            body.Controls.Add(_lblBalance);
            body.Controls.Add(buttons);
            Controls.Add(body);
            // Enter and Escape act as the send and cancel buttons.
            AcceptButton = _btnSend;
            CancelButton = btnCancel;
        }

        /// <summary> The question, without surrounding blanks. </summary>
        public string Prompt
        {
            get { return _txtQuestion.Text.Trim(); }
            // Null is stored as an empty string, so the getter's Trim always has text to work on.
            // Setting a non-blank value also enables send through TextChanged.
            set { _txtQuestion.Text = value ?? ""; }
        }

        /// <summary> Newest first; choosing one puts it into the question box. </summary>
        public List<string> RecentQuestions
        {
            set
            {
                _cmbRecent.Items.Clear();
                if (value != null)
                    foreach (string q in value) _cmbRecent.Items.Add(q);
                // The list stays disabled when it is given null or no questions.
                _cmbRecent.Enabled = _cmbRecent.Items.Count > 0;
            }
        }

        /// <summary> Tells what of the report will be sent, and warns when it is too large. </summary>
        public void ShowReportInfo(AIPreparedReport report, int maxChars)
        {
            // N0 formats the row count with group separators in the current culture, for example
            // 12345 as "12,345". The line shows the sent columns against all columns.
            string text = "ردیف\u200Cها: " + report.Rows.ToString("N0")
                + " — ستون\u200Cهای ارسالی: " + report.SentColumns + " از " + report.TotalColumns;
            if (report.ExcludedColumns.Count > 0)
                text += "\nستون\u200Cهای محرمانهٔ حذف\u200Cشده: " + string.Join("، ", report.ExcludedColumns);
            if (report.EmptyColumns.Count > 0)
                text += "\nستون\u200Cهای خالی حذف\u200Cشده: " + string.Join("، ", report.EmptyColumns);
            text += "\nحجم گزارش آماده: " + report.Json.Length.ToString("N0") + " از " + maxChars.ToString("N0") + " نویسه";
            // Length counts characters of the prepared JSON. For example, 150,000 against a
            // maxChars of 120,000 adds the warning and turns the text red. The method only changes
            // the label and does not disable send.
            bool tooLarge = report.Json.Length > maxChars;
            if (tooLarge)
                text += "\nگزارش برای ارسال بیش از حد بزرگ است؛ گزارش را فیلتر کنید تا ردیف\u200Cهای کمتری داشته باشد.";
            _lblReport.Text = text;
            _lblReport.ForeColor = tooLarge ? Color.Firebrick : SystemColors.ControlText;
        }

        /// <summary> Shows why the report cannot be sent, in red. </summary>
        public void ShowReportProblem(string message)
        {
            // This replaces any text that ShowReportInfo wrote.
            _lblReport.Text = message;
            _lblReport.ForeColor = Color.Firebrick;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Selecting all lets a prefilled question be replaced simply by typing.
            _txtQuestion.Focus();
            _txtQuestion.SelectAll();
            // Without a loader, the balance label stays hidden.
            if (BalanceLoader != null) LoadBalance();
        }

        /// <summary>
        /// Async void means nothing awaits this method, so every failure of the loader is caught
        /// here. A failure is logged and turned into a short message instead of escaping.
        /// </summary>
        private async void LoadBalance()
        {
            // The await needs a synchronization context to resume on.
            if (SynchronizationContext.Current == null)
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // The placeholder text is shown at once, before the await, so the label is visible
            // while the request runs.
            _lblBalance.Text = "اعتبار حساب: در حال دریافت…";
            _lblBalance.Visible = true;
            string text;
            try
            {
                text = "اعتبار حساب: " + await BalanceLoader();
            }
            catch (Exception ex)
            {
                AILog.Error("Reading the balance failed", ex);
                text = "اعتبار حساب خوانده نشد.";
            }
            // The dialog may have been closed during the wait.
            if (!IsDisposed) _lblBalance.Text = text;
        }
    }
}
