using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace RalnoVio
{
    /// <summary>
    /// One answer of the AI service.
    /// </summary>
    internal sealed class AIChatResult
    {
        /// <summary> HTML پاسخ مدل. </summary>
        public string Content;

        /// <summary> True when the answer was cut at the token limit. </summary>
        public bool Truncated;

        /// <summary> The balance left after the answer, or null when it could not be read. </summary>
        public string BalanceNote;

        /// <summary> The model that really answered. </summary>
        public string Model;
    }

    /// <summary>
    /// A conversation about one report with an OpenAI-compatible chat completions service. Every
    /// request carries the whole conversation, report included.
    /// </summary>
    internal sealed class AIConversation
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        private readonly string _serviceUrl;
        private readonly string _apiKey;
        private readonly string _model;
        private readonly string _reportJson;
        private readonly int _maxAnswerTokens;
        /// <summary> The user and assistant messages of the questions answered so far. </summary>
        private readonly List<Dictionary<string, object>> _history = new List<Dictionary<string, object>>();

        public AIConversation(string serviceUrl, string apiKey, string model, string reportJson, int maxAnswerTokens)
        {
            _serviceUrl = serviceUrl;
            _apiKey = apiKey;
            _model = model;
            _reportJson = reportJson;
            _maxAnswerTokens = maxAnswerTokens;
        }

        public async Task<AIChatResult> AskAsync(string question, CancellationToken ct)
        {
            // The report goes with the first question of the history only; later questions follow
            // the earlier answers as plain user messages.
            var user = Message("user", _history.Count == 0
                ? AIReportHtml.BuildUserMessage(question, _reportJson) : question.Trim());
            var messages = new List<object> { Message("system", AIReportHtml.SystemPrompt) };
            messages.AddRange(_history);
            messages.Add(user);
            var body = new Dictionary<string, object>
            {
                { "model", _model },
                { "max_tokens", _maxAnswerTokens },
                { "messages", messages }
            };

            var reply = await SendAsync(HttpMethod.Post, _serviceUrl, "/chat/completions", _apiKey,
                NewSerializer().Serialize(body), ct);

            var choices = reply.ContainsKey("choices") ? reply["choices"] as IList : null;
            var choice = choices != null && choices.Count > 0 ? choices[0] as IDictionary<string, object> : null;
            var message = choice != null && choice.ContainsKey("message") ? choice["message"] as IDictionary<string, object> : null;
            var content = message != null && message.ContainsKey("content") ? message["content"] as string : null;
            if (string.IsNullOrWhiteSpace(content))
                throw new AIException("پاسخی از سرویس هوش مصنوعی دریافت نشد.");

            // Only an answered question joins the history.
            _history.Add(user);
            _history.Add(Message("assistant", content));

            var result = new AIChatResult
            {
                Content = content,
                Truncated = choice.ContainsKey("finish_reason") && (choice["finish_reason"] as string) == "length",
                Model = reply.ContainsKey("model") ? reply["model"] as string : null
            };
            if (AIBalanceClient.IsSupported(_serviceUrl))
            {
                try
                {
                    result.BalanceNote = "اعتبار باقی\u200Cمانده: " + await AIBalanceClient.GetAsync(_serviceUrl, _apiKey, ct);
                }
                catch (Exception ex)
                {
                    // The answer stands without the balance.
                    AILog.Error("Reading the balance failed", ex);
                }
            }
            return result;
        }

        private static Dictionary<string, object> Message(string role, string content)
        {
            return new Dictionary<string, object> { { "role", role }, { "content", content } };
        }

        private static JavaScriptSerializer NewSerializer()
        {
            // Large enough for the whole conversation with a report at its limit.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        /// <summary>
        /// Sends one request to the service and returns its JSON reply. A refused request, a
        /// connection failure or an unreadable reply becomes AIException; a cancel through ct stays
        /// an OperationCanceledException.
        /// </summary>
        internal static async Task<IDictionary<string, object>> SendAsync(HttpMethod method, string serviceUrl,
            string path, string apiKey, string json, CancellationToken ct)
        {
            using (var request = new HttpRequestMessage(method, serviceUrl.TrimEnd('/') + path))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                int status;
                string text;
                try
                {
                    using (var response = await Http.SendAsync(request, ct))
                    {
                        status = (int)response.StatusCode;
                        text = await response.Content.ReadAsStringAsync();
                    }
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    throw new AIException("سرویس هوش مصنوعی در زمان مقرر پاسخ نداد.");
                }
                catch (HttpRequestException ex)
                {
                    throw new AIException("اتصال به سرویس هوش مصنوعی ممکن نبود:\n" + (ex.InnerException ?? ex).Message);
                }

                IDictionary<string, object> reply = null;
                try
                {
                    reply = NewSerializer().DeserializeObject(text) as IDictionary<string, object>;
                }
                catch (Exception) { }
                if (status < 200 || status > 299)
                    throw new AIException(Refused(status, reply));
                if (reply == null)
                    throw new AIException("پاسخ سرویس هوش مصنوعی خوانا نبود.");
                return reply;
            }
        }

        private static string Refused(int status, IDictionary<string, object> reply)
        {
            string text;
            switch (status)
            {
                case 401: text = "کلید API هوش مصنوعی پذیرفته نشد"; break;
                case 402: text = "اعتبار حساب هوش مصنوعی کافی نیست"; break;
                case 429: text = "تعداد درخواست\u200Cها بیش از حد مجاز است؛ کمی بعد دوباره بپرسید"; break;
                default: text = "سرویس هوش مصنوعی درخواست را نپذیرفت"; break;
            }
            text += " (کد " + status + ").";
            var error = reply != null && reply.ContainsKey("error") ? reply["error"] as IDictionary<string, object> : null;
            var message = error != null && error.ContainsKey("message") ? error["message"] as string : null;
            if (!string.IsNullOrWhiteSpace(message)) text += "\n" + message;
            return text;
        }
    }
}
