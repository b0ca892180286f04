using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace RalnoVio
{
    /// <summary>
    /// Reads the account balance of the AI service.
    /// </summary>
    internal static class AIBalanceClient
    {
        /// <summary> True for an absolute http or https address. </summary>
        public static bool IsSupported(string serviceUrl)
        {
            Uri uri;
            return Uri.TryCreate(serviceUrl, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary> The balance as "{total_balance} {currency}", one entry for each currency. </summary>
        public static async Task<string> GetAsync(string serviceUrl, string apiKey, CancellationToken ct)
        {
            var reply = await AIConversation.SendAsync(HttpMethod.Get, serviceUrl, "/user/balance", apiKey, null, ct);
            var infos = reply.ContainsKey("balance_infos") ? reply["balance_infos"] as IList : null;
            var parts = new List<string>();
            if (infos != null)
            {
                foreach (var item in infos)
                {
                    var info = item as IDictionary<string, object>;
                    if (info == null || !info.ContainsKey("total_balance")) continue;
                    var currency = info.ContainsKey("currency") ? Convert.ToString(info["currency"], CultureInfo.InvariantCulture) : "";
                    parts.Add((Convert.ToString(info["total_balance"], CultureInfo.InvariantCulture) + " " + currency).Trim());
                }
            }
            if (parts.Count == 0)
                throw new AIException("اعتبار حساب در پاسخ سرویس هوش مصنوعی نبود.");
            return string.Join("، ", parts);
        }
    }
}
