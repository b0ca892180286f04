using System.Collections.Generic;
using Xunit;

namespace RalnoVio.Tests
{
    public class AIReportTests
    {
        [Fact]
        public void PrepareLeavesOutConfidentialAndEmptyColumnsAndComputesAmounts()
        {
            const string report = "{\"columns\":[\"شماره سند\",\"موبایل\",\"شرح\",\"یادداشت\",\"مبلغ\"],"
                + "\"rows\":[[\"1\",\"0912\",\"\",\"الف\",\"1,250,000\"],[\"2\",\"0913\",\"\",\"ب\",\"-250,000.5\"]]}";

            AIPreparedReport prepared = AIReportPreparer.Prepare(report, "یادداشت");

            Assert.Equal(2, prepared.Rows);
            Assert.Equal(5, prepared.TotalColumns);
            Assert.Equal(2, prepared.SentColumns);
            Assert.Equal(new[] { "موبایل", "یادداشت" }, prepared.ExcludedColumns);
            Assert.Equal(new[] { "شرح" }, prepared.EmptyColumns);
            Assert.Equal("{\"rowCount\":2,\"columns\":[\"شماره سند\",\"مبلغ\"],"
                + "\"rows\":[[\"1\",\"1,250,000\"],[\"2\",\"-250,000.5\"]],"
                + "\"columnStats\":[{\"column\":\"مبلغ\",\"count\":2,\"sum\":\"999999.5\",\"min\":\"-250000.5\",\"max\":\"1250000\"}],"
                + "\"emptyColumns\":[\"شرح\"],\"excludedColumns\":[\"موبایل\",\"یادداشت\"]}", prepared.Json);
        }

        [Theory]
        [InlineData("not json")]
        [InlineData("{\"columns\":[\"a\"]}")]
        [InlineData("[1,2]")]
        public void PrepareRefusesAMalformedReport(string report)
        {
            Assert.Throws<AIException>(() => AIReportPreparer.Prepare(report, null));
        }

        [Fact]
        public void SanitizeDropsScriptsAndHandlersAndKeepsAllowedClasses()
        {
            string html = AIReportHtml.Sanitize(
                "<p class=\"pos\" onclick=\"steal()\">۱۲</p><script>alert(1)</script><a href=\"x\">link</a>");

            Assert.Equal("<p class=\"pos\">۱۲</p>link", html);
        }

        [Fact]
        public void BuildPageShowsAnErrorTurnEncoded()
        {
            var turns = new List<AITurn>
            {
                new AITurn { Question = "q <1>", Content = "<p>answer</p>" },
                new AITurn { Question = "q2", ErrorMessage = "refused <b>401</b>\nagain" }
            };

            string page = AIReportHtml.BuildPage(turns, "model-x");

            Assert.Contains("<p>answer</p>", page);
            Assert.Contains("q &lt;1&gt;", page);
            Assert.Contains("<p>refused &lt;b&gt;401&lt;/b&gt;<br>again</p>", page);
            Assert.Contains("<span dir='ltr'>model-x</span>", page);
        }
    }
}
