/*
 * Turns two host commands into a question-then-answer flow that shares static state between calls.
 * Command 1000 parses the JSON configuration, shows the question dialog with the recent questions,
 * a report preview and, for supported services, a balance loader, then keeps the accepted question
 * and configuration in static fields. Command 1001 reads those fields, opens the chat window with
 * a delegate that builds the conversation on the first question, and clears the configuration once
 * the window closes. It therefore depends on command 1000 having run successfully beforehand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using DotNetPluginCommon;

namespace RalnoVio
{
    //Commands:
    //       Ask AI (1000) — receives the JSON configuration and opens the question dialog
    //       Send to AI (1001) — opens the chat window for the question asked

    public class RalnoVio : ILanlafenPluginInterface
    {
        const int COMMAND_ASK_PROMPT = 1000;
        /// <summary>
        /// Limit on the prepared report JSON in characters; it is passed to the question dialog for
        /// its preview and enforced again in CreateConversation before anything is sent.
        /// </summary>
        const int MaxReportChars = 300000;
        const int MaxAnswerTokens = 16000;
        /// <summary>
        /// The question history keeps at most this many entries, newest first.
        /// </summary>
        const int MaxRecentQuestions = 8;

        static string Prompt = "";
        /// <summary>
        /// These fields live for the whole process, so the dialog reopens with the last question
        /// and the history, and command 1001 reads what command 1000 left behind.
        /// </summary>
        static readonly List<string> RecentQuestions = new List<string>();
        static Boolean Interrupted = false;
        static AIConfig Config = null;

        const int COMMAND_SEND_TO_AI = 1001;

        public string GetPluginName()
        {
            return "هوش مصنوعی";
        }

        public string GetPluginDescription()
        {
            return "ارتباط تدبیر با سرویسهای هوش مصنوعی";
        }

        public Guid GetPluginGuid()
        {
            return new Guid("{79708E99-6081-427A-B589-B77450033975}");
        }

        public Boolean ExecuteAbout(Int32 nCommandIndex)
        {
            using (PluginAboutForm dlg = new PluginAboutForm(this))
                dlg.ShowDialog();
            return true;
        }

        public Boolean DisplaysConfig(Int32 nCommandIndex)
        {
            return false;
        }

        public Boolean QueryCommand(Int32 nCommandIndex, out String strCommandText, out String strCommandDesc)
        {
            strCommandText = strCommandDesc = "";

            // Only command 1000 answers true, and only while the last run of it was neither
            // cancelled nor stopped by a bad configuration.
            if (nCommandIndex == COMMAND_ASK_PROMPT && !Interrupted)
                return true;

            return false;
        }

        public Boolean ExecuteCommand(Int32 nCommandIndex, String strParamater)
        {
            switch (nCommandIndex)
            {
                case COMMAND_ASK_PROMPT:
                    // Cleared first so that an earlier cancellation does not carry over into this
                    // run.
                    Interrupted = false;
                    string configError;
                    Config = ParseConfig(strParamater, out configError);
                    if (Config == null)
                    {
                        LanlafenMessageBox.Show(configError, GetPluginName());
                        // The failure is recorded in Interrupted, yet the command still returns
                        // true after the message has been shown.
                        Interrupted = true;
                        return true;
                    }
                    using (AskAIPrompt dlg = new AskAIPrompt())
                    {
                        if (AIBalanceClient.IsSupported(Config.ServiceUrl))
                        {
                            // The URL and key are copied into locals because the loader may run
                            // later, and command 1001 sets the static Config to null.
                            string balanceUrl = Config.ServiceUrl, balanceKey = Config.ApiKey;
                            dlg.BalanceLoader = delegate ()
                            {
                                return AIBalanceClient.GetAsync(balanceUrl, balanceKey, CancellationToken.None);
                            };
                        }
                        dlg.Prompt = Prompt;
                        dlg.RecentQuestions = RecentQuestions;
                        ShowReportInfo(dlg, Config);
                        if (dlg.ShowDialog() == DialogResult.OK)
                        {
                            Prompt = dlg.Prompt;
                            RememberQuestion(Prompt);
                        }
                        else
                            Interrupted = true;
                    }
                    return true;

                case COMMAND_SEND_TO_AI: // ارسال گزارش به هوش مصنوعی
                    {
                        // Prompt and Config are captured before Config is cleared below; a
                        // non-blank parameter takes precedence over the report file named in the
                        // configuration.
                        string question = Prompt;
                        AIConfig config = Config;
                        string reportFile = !string.IsNullOrWhiteSpace(strParamater) ? strParamater
                            : (config != null ? config.ReportFile : null);
                        // The report is read and sent only when the chat window asks
                        // its first question.
                        AIConversation conversation = null; // reused by every follow-up
                        Func<string, CancellationToken, Task<AIChatResult>> work = async delegate (string q, CancellationToken ct)
                        {
                            // Runs only on the first question. If CreateConversation throws,
                            // conversation stays null, so the next question reads the report again
                            // instead of reusing a broken state.
                            if (conversation == null) conversation = CreateConversation(config, reportFile);
                            return await conversation.AskAsync(q, ct);
                        };
                        ShowAnswerWindow(question, work);
                        // This line is reached only after the window has closed, because
                        // ShowAnswerWindow blocks until then. A later 1001 without a fresh 1000
                        // therefore makes CreateConversation throw its configuration error.
                        Config = null;
                        return true;
                    }
            }

            return false;
        }

        private static void RememberQuestion(string question)
        {
            if (string.IsNullOrWhiteSpace(question)) return;
            // Comparison is ordinal, so a difference in case makes a separate entry. Example: [a,
            // b, c] with b asked again becomes [a, c] and then [b, a, c].
            RecentQuestions.RemoveAll(delegate (string q) { return string.Equals(q, question, StringComparison.Ordinal); });
            RecentQuestions.Insert(0, question);
            while (RecentQuestions.Count > MaxRecentQuestions)
                RecentQuestions.RemoveAt(RecentQuestions.Count - 1);
        }

        // The question window shows what is about to be analysed — or why it cannot be — before
        // the wait: the prepared report when it can be read, AIException's message when it
        // cannot, and nothing at all when the report did not reach the plugin.
        private static void ShowReportInfo(AskAIPrompt dlg, AIConfig config)
        {
            // A blank path leaves the dialog without any report info or problem message.
            if (string.IsNullOrWhiteSpace(config.ReportFile)) return;
            try
            {
                // A missing file is raised as AIException so that it takes the same branch as any
                // other AIException and shows only its message.
                if (!File.Exists(config.ReportFile))
                    throw new AIException("فایل گزارش پیدا نشد.");
                string json = File.ReadAllText(config.ReportFile, Encoding.UTF8);
                dlg.ShowReportInfo(AIReportPreparer.Prepare(json, config.ExcludedColumns), MaxReportChars);
            }
            catch (AIException ex)
            {
                dlg.ShowReportProblem(ex.Message);
            }
            catch (Exception ex)
            {
                // Any other failure is logged and shown with a prefix, and the dialog still opens.
                AILog.Error("Reading the report failed", ex);
                dlg.ShowReportProblem("خواندن گزارش ممکن نبود: " + ex.Message);
            }
        }

        // When the calling thread is not STA, the chat window runs on its own STA
        // thread while the host keeps pumping messages; a failure there is shown afterwards.
        private static void ShowAnswerWindow(string question, Func<string, CancellationToken, Task<AIChatResult>> work)
        {
            Action show = delegate ()
            {
                using (AIResultForm form = new AIResultForm(question, work))
                    form.ShowDialog();
            };
            // On an STA thread the window is shown directly. Otherwise a new STA thread is
            // started, since WinForms dialogs and the WebBrowser control need one.
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA) { show(); return; }
            Exception failure = null;
            // The exception is caught on the window thread and shown afterwards on the calling
            // thread.
            Thread ui = new Thread(delegate () { try { show(); } catch (Exception e) { failure = e; } });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            while (!ui.Join(50)) Application.DoEvents(); // the host window keeps pumping
            if (failure != null) LanlafenMessageBox.Show(failure.ToString(), "هوش مصنوعی");
        }

        private static AIConfig ParseConfig(string json, out string error)
        {
            error = null;
            IDictionary<string, object> values = null;
            try
            {
                // Blank text, malformed JSON or JSON that is not an object all leave values null,
                // and all of them lead to the same generic error.
                if (!string.IsNullOrWhiteSpace(json))
                    values = new JavaScriptSerializer().DeserializeObject(json) as IDictionary<string, object>;
            }
            catch (Exception) { }
            if (values == null)
            {
                error = "اطلاعات اتصال به هوش مصنوعی از برنامه دریافت نشد یا معتبر نیست.";
                return null;
            }
            AIConfig result = new AIConfig
            {
                ServiceUrl = GetConfigText(values, "serviceUrl"),
                ApiKey = GetConfigText(values, "apiKey"),
                Model = GetConfigText(values, "model"),
                ReportFile = GetConfigText(values, "reportFile"),
                ExcludedColumns = GetConfigText(values, "excludedColumns"),
            };
            // The fields are checked in the order URL, key, model, and only the first missing one
            // is reported. ReportFile and ExcludedColumns may be empty.
            if (result.ServiceUrl.Length == 0) error = "نشانی سرویس هوش مصنوعی در تنظیمات تدبیر وارد نشده است.";
            else if (result.ApiKey.Length == 0) error = "کلید API هوش مصنوعی در تنظیمات تدبیر وارد نشده است.";
            else if (result.Model.Length == 0) error = "نام مدل هوش مصنوعی در تنظیمات تدبیر وارد نشده است.";
            if (error != null) return null;
            return result;
        }

        private sealed class AIConfig
        {
            public string ServiceUrl;
            public string ApiKey;
            public string Model;
            public string ReportFile;
            public string ExcludedColumns;
        }

        // Missing or non-text values read as empty.
        private static string GetConfigText(IDictionary<string, object> values, string key)
        {
            object value;
            // A value that is not a string, such as a number or a nested object, reads as empty,
            // just like a missing key.
            string text = values.TryGetValue(key, out value) ? value as string : null;
            return (text ?? "").Trim();
        }

        // Reads and prepares the report once per chat window, on its first question;
        // follow-ups reuse the conversation.
        private static AIConversation CreateConversation(AIConfig config, string reportFile)
        {
            // This happens when command 1001 runs without a successful 1000 before it. The
            // AIException becomes an error turn in the chat window.
            if (config == null)
                throw new AIException("اطلاعات اتصال به هوش مصنوعی در دسترس نیست. دوباره تلاش کنید.");
            if (string.IsNullOrWhiteSpace(reportFile) || !File.Exists(reportFile))
                throw new AIException("فایل گزارش پیدا نشد:\n" + reportFile);
            string json = File.ReadAllText(reportFile, Encoding.UTF8);
            AIPreparedReport prepared = AIReportPreparer.Prepare(json, config.ExcludedColumns);
            // The length is checked after the excluded columns have been removed and before any
            // request is made; above 300000 characters the user is asked to filter the report.
            if (prepared.Json.Length > MaxReportChars)
                throw new AIException("گزارش برای ارسال به هوش مصنوعی بیش از حد بزرگ است. با فیلتر کردن گزارش، تعداد ردیف\u200Cها را کمتر کنید و دوباره بپرسید.");
            return new AIConversation(config.ServiceUrl, config.ApiKey, config.Model, prepared.Json, MaxAnswerTokens);
        }

        public Boolean ExecuteConfig(Int32 nCommandIndex)
        {
            return false;
        }

        /// <summary>
        /// No permissions are reported as required, and the out values hold only the "none"
        /// defaults.
        /// </summary>
        public Boolean QueryRequiredPermissions(Int32 nCommandIndex, Int32 nQueryIndex, out LanlafenSubsystem nSys, out LanlafenForm nForm, out LanlafenRight nPos)
        {
            nSys = LanlafenSubsystem.SubsystemNone;
            nForm = LanlafenForm.FormNone;
            nPos = LanlafenRight.RightRead;

            return false;
        }

        public string GetAPIVersion()
        {
            return " 7.8.5.0";
        }

        public Boolean GetDebugMode()
        {
            return false;
        }

        public Boolean DisplaysAbout(Int32 nCommandIndex) { return true; }
    }
}
