/*
 * Turns report JSON made of columns and rows into the compact JSON that the model prompt
 * describes. Columns whose normalized title contains a sensitive word, or that have no value in
 * any row, are left out and listed by title. Numeric columns whose titles do not look like
 * identifiers get an exact count, sum, min and max. Prepare parses the input with
 * JavaScriptSerializer, flattens it into a rectangular string grid, chooses the columns to send
 * and writes the JSON by hand through Quote. ColumnStats and Num supply the statistics, and
 * Normalize puts titles and word lists into the same form.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace RalnoVio
{
    /// <summary>
    /// The report as it is sent, with what was left out of it.
    /// </summary>
    internal sealed class AIPreparedReport
    {
        /// <summary> The prepared JSON that is sent to the model. </summary>
        public string Json;
        /// <summary>
        /// Rows and TotalColumns describe the input. SentColumns is what remains after excluded and
        /// empty columns are removed.
        /// </summary>
        public int Rows;
        public int TotalColumns;
        public int SentColumns;
        /// <summary> Titles of the confidential columns left out. </summary>
        public List<string> ExcludedColumns = new List<string>();
        /// <summary> Titles of the columns left out because no row has a value in them. </summary>
        public List<string> EmptyColumns = new List<string>();
    }

    /// <summary>
    /// آمادهٔ گزارش برای ارسال به مدل
    /// </summary>
    /// <remarks>
    /// نقش این کلاس:
    /// 1. ستون‌های با نام محرمانه را از گزارش حذف می‌کند تا شماره حساب یا اطلاعات شناسایی شخصی به سرور ارسال نشود.
    /// 2. ستون‌های کاملاً خالی را برای صرفه‌جویی در حجم متن حذف می‌کند.
    /// 3. ارقام ستون‌های عددی را پیش‌محاسبه کرده و در اختیار مدل می‌گذارد
    /// </remarks>
    internal static class AIReportPreparer
    {
        /// <summary>الگوی پیش‌فرض نام ستون‌های محرمانه. جستجو روی نام ستون محدود است تا محتوای داده‌ها اسکن نشود.</summary>
        private static readonly string[] DefaultSensitive =
        {
            "کدملی", "شمارهملی", "کدپستی", "موبایل", "تلفن", "همراه", "ایمیل", "پست‌الکترونیک",
            "شبا", "شمارهکارت", "شمارهحساب", "آدرس", "نشانی",
            "mobile", "phone", "email", "iban", "address"
        };

        /// <summary>ستون‌هایی که از نظر عددی مجموع/میانگین بی‌معنی دارند و نباید پیش‌محاسبه شوند.</summary>
        private static readonly string[] IdLike =
        {
            "کد", "شماره", "سریال", "رفرنس", "شناسه", "ردیف", "دوره", "ش.", "id", "no."
        };

        /// <summary>
        /// An optional minus, digits and an optional fraction. A plus sign, a leading dot and
        /// exponents do not match.
        /// </summary>
        private static readonly Regex PlainNumber = new Regex(@"^-?\d+(\.\d+)?$");
        /// <summary>
        /// One to three leading digits followed by groups of exactly three, such as "1,200,000".
        /// "12,00" does not match.
        /// </summary>
        private static readonly Regex GroupedNumber = new Regex(@"^-?\d{1,3}(,\d{3})+(\.\d+)?$");

        // ------------------------------------------------------------------ عمومی

        /// <summary>یکسان‌سازی متن برای مقایسه</summary>
        public static string Normalize(string text)
        {
            if (text == null) return "";

            // Drops zero-width non-joiners, direction marks and all whitespace, maps the Arabic
            // yeh and kaf to their Persian forms and lowercases the rest. For example, "Mobile
            // Phone" becomes "mobilephone".
            var sb = new StringBuilder();
            foreach (var c in text)
            {
                switch (c)
                {
                    case '\u200C': continue; // نیم‌فاصله
                    case '\u200F':
                    case '\u200E': continue;
                }

                if (char.IsWhiteSpace(c)) continue;
                if (c == 'ي') sb.Append('ی');
                else if (c == 'ك') sb.Append('ک');
                else sb.Append(char.ToLowerInvariant(c));
            }

            return sb.ToString();
        }

        // ------------------------------------------------------------------ آماده‌سازی

        /// <param name="reportJson">JSON گزارش با کلیدهای columns و rows</param>
        /// <param name="extraExcluded">نام ستون‌های اضافی محرمانه، جداشده با خط جدید/ویرگول یا «؛»</param>
        public static AIPreparedReport Prepare(string reportJson, string extraExcluded)
        {
            IDictionary<string, object> report = null;
            try
            {
                // MaxJsonLength is raised so that a large report is not rejected by the
                // serializer's default length limit.
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                // Any parse failure is swallowed. JSON that is not an object also leaves report
                // null, and both cases reach the exception below.
                report = serializer.DeserializeObject(reportJson) as IDictionary<string, object>;
            }
            catch (Exception)
            {
                // ورودی خراب؛ در زیر خطای مناسب تولید می‌شود.
            }

            // Arrays from DeserializeObject implement IList. A missing key or any other value type
            // gives null.
            var columns = report != null && report.ContainsKey("columns") ? report["columns"] as IList : null;
            var rows = report != null && report.ContainsKey("rows") ? report["rows"] as IList : null;
            // Input without both a columns list and a rows list throws AIException.
            if (columns == null || rows == null)
            {
                throw new AIException("ساختار فایل گزارش معتبر نیست.");
            }

            var totalColumns = columns.Count;
            var titles = new string[totalColumns];
            for (int i = 0; i < totalColumns; i++)
            {
                titles[i] = Convert.ToString(columns[i], CultureInfo.InvariantCulture) ?? "";
            }

            // Every row gets exactly totalColumns cells. Short rows are padded with "", extra
            // values are ignored and a row that is not a list becomes all empty.
            var cells = new string[rows.Count][];
            for (int r = 0; r < rows.Count; r++)
            {
                var source = rows[r] as IList;
                cells[r] = new string[totalColumns];
                for (int c = 0; c < totalColumns; c++)
                {
                    var value = source != null && c < source.Count ? source[c] : null;
                    // Values are formatted with the invariant culture and trimmed, so a
                    // whitespace-only cell counts as empty.
                    cells[r][c] = (Convert.ToString(value, CultureInfo.InvariantCulture) ?? "").Trim();
                }
            }

            var excluded = new List<string>();
            // The default words are normalized the same way as the titles, so spacing and letter
            // forms do not affect matching.
            foreach (var name in DefaultSensitive)
            {
                excluded.Add(Normalize(name));
            }

            if (!string.IsNullOrWhiteSpace(extraExcluded))
            {
                // Names are split on newlines, commas, semicolons and their Arabic forms.
                foreach (var name in extraExcluded.Split(new[] { '\n', '\r', ',', ';', '،', '؛' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var normalized = Normalize(name);
                    // Empty names are skipped, since every title contains the empty string and one
                    // would exclude all columns.
                    if (normalized.Length > 0) excluded.Add(normalized);
                }
            }

            var prepared = new AIPreparedReport { Rows = cells.Length, TotalColumns = totalColumns };
            var sendIndexes = new List<int>();

            for (int c = 0; c < totalColumns; c++)
            {
                // Matching is a substring test on the normalized title, so "phone" also excludes a
                // column titled "Telephone Number".
                var title = Normalize(titles[c]);

                bool isExcluded = false;
                foreach (var word in excluded)
                {
                    if (title.Contains(word)) { isExcluded = true; break; }
                }
                // Exclusion is checked before emptiness, so an empty sensitive column is reported
                // as excluded, not as empty.
                if (isExcluded)
                {
                    prepared.ExcludedColumns.Add(titles[c]);
                    continue;
                }

                bool empty = true;
                for (int r = 0; r < cells.Length && empty; r++)
                {
                    if (cells[r][c].Length > 0) empty = false;
                }
                // With zero rows no column counts as empty, and every column that is not excluded
                // is still sent.
                if (empty && cells.Length > 0)
                {
                    prepared.EmptyColumns.Add(titles[c]);
                    continue;
                }

                sendIndexes.Add(c);
            }

            prepared.SentColumns = sendIndexes.Count;

            // Key order is rowCount, columns, rows, then the optional columnStats, emptyColumns
            // and excludedColumns. Optional keys are omitted when they have no entries.
            var sb = new StringBuilder();
            sb.Append("{\"rowCount\":").Append(cells.Length);
            sb.Append(",\"columns\":[");
            for (int i = 0; i < sendIndexes.Count; i++)
            {
                if (i > 0) sb.Append(',');
                Quote(sb, titles[sendIndexes[i]]);
            }
            sb.Append("],\"rows\":[");
            // Each row lists only the sent cells, in the same order as the columns array.
            for (int r = 0; r < cells.Length; r++)
            {
                if (r > 0) sb.Append(',');
                sb.Append('[');
                for (int i = 0; i < sendIndexes.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    Quote(sb, cells[r][sendIndexes[i]]);
                }
                sb.Append(']');
            }
            sb.Append(']');

            var computed = new StringBuilder();
            foreach (var c in sendIndexes)
            {
                // Statistics are computed only for sent columns. ColumnStats returns a ready-made
                // JSON object or null.
                var stat = ColumnStats(titles[c], cells, c);
                if (stat == null) continue;

                if (computed.Length > 0) computed.Append(',');
                computed.Append(stat);
            }
            if (computed.Length > 0)
            {
                sb.Append(",\"columnStats\":[").Append(computed).Append(']');
            }

            AppendNameList(sb, "emptyColumns", prepared.EmptyColumns);
            AppendNameList(sb, "excludedColumns", prepared.ExcludedColumns);

            sb.Append('}');
            prepared.Json = sb.ToString();

            return prepared;
        }

        /// <summary>
        /// Writes nothing when the list is empty, so the key is absent from the JSON.
        /// </summary>
        private static void AppendNameList(StringBuilder sb, string key, List<string> names)
        {
            if (names.Count == 0) return;

            sb.Append(",\"").Append(key).Append("\":[");
            for (int i = 0; i < names.Count; i++)
            {
                if (i > 0) sb.Append(',');
                Quote(sb, names[i]);
            }
            sb.Append(']');
        }

        private static string ColumnStats(string title, string[][] cells, int c)
        {
            // A title containing any identifier-like word gets no statistics. For example,
            // "Invoice No." normalizes to "invoiceno." and contains "no.".
            var normalized = Normalize(title);
            foreach (var word in IdLike)
            {
                if (normalized.Contains(Normalize(word))) return null;
            }

            int count = 0;
            decimal sum = 0, min = 0, max = 0;

            for (int r = 0; r < cells.Length; r++)
            {
                var raw = cells[r][c];
                // Empty cells are skipped and not counted.
                if (raw.Length == 0) continue;

                var grouped = GroupedNumber.IsMatch(raw);
                // A single non-empty cell that is not a number drops the statistics for the whole
                // column.
                if (!grouped && !PlainNumber.IsMatch(raw)) return null;

                var unsigned = raw.TrimStart('-');
                if (!grouped)
                {
                    var whole = unsigned.Split('.')[0];
                    // A leading zero such as "0012" suggests a code, and more than 15 whole digits
                    // is rejected. "0.5" passes because its whole part is one digit.
                    if (whole.Length > 1 && whole[0] == '0') return null;
                    if (whole.Length > 15) return null;
                }

                decimal value;
                // Commas are removed before parsing. A value outside the decimal range fails
                // TryParse and drops the column.
                if (!decimal.TryParse(raw.Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    return null;

                // The first value seeds min and max, so the initial zeros never count. For
                // example, 5, -3 and 10 give count 3, sum 12, min -3 and max 10.
                if (count == 0) min = max = value;
                else
                {
                    if (value < min) min = value;
                    if (value > max) max = value;
                }

                sum += value;
                count++;
            }

            if (count == 0) return null;

            var sb = new StringBuilder("{\"column\":");
            Quote(sb, title);
            sb.Append(",\"count\":").Append(count);
            // Sum, min and max are written as JSON strings, while count is a JSON number.
            sb.Append(",\"sum\":\"").Append(Num(sum)).Append('"');
            sb.Append(",\"min\":\"").Append(Num(min)).Append('"');
            sb.Append(",\"max\":\"").Append(Num(max)).Append("\"}");

            return sb.ToString();
        }

        private static string Num(decimal d)
        {
            // Writes up to 12 fraction digits with no trailing zeros and no grouping. For example,
            // 1200000.50 becomes "1200000.5".
            return d.ToString("0.############", CultureInfo.InvariantCulture);
        }

        private static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (var c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); continue;
                    case '\\': sb.Append("\\\\"); continue;
                    case '\n': sb.Append("\\n"); continue;
                    case '\r': sb.Append("\\r"); continue;
                    case '\t': sb.Append("\\t"); continue;
                }

                if (c < 0x20)
                {
                    sb.Append("\\u").Append(((int)c).ToString("x4"));
                }
                else
                {
                    sb.Append(c);
                }
            }
            sb.Append('"');
        }
    }
}
