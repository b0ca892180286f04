using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using AIService;
using Xunit;

namespace RalnoVio.Tests
{
    public class AIServiceTests : IDisposable
    {
        private const string Key = "test-key";
        private const string Report = "{\"columns\":[\"نام حساب\",\"موبایل\",\"مبلغ\"],"
            + "\"rows\":[[\"آفتاب\",\"0912\",\"1,250,000\"],[\"نگین\",\"0913\",\"750,000\"]]}";

        private readonly ChatService _service;

        public AIServiceTests()
        {
            _service = new ChatService(FreePort(), Key, 5m);
            _service.Start();
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            _service.Dispose();
        }

        private AIConversation NewConversation(string key, string url = null, int maxAnswerTokens = 16000)
        {
            return new AIConversation(url ?? _service.Url, key, "test-model",
                AIReportPreparer.Prepare(Report, "").Json, maxAnswerTokens);
        }

        [Fact]
        public async Task BalanceIsReadAndAWrongKeyIsRefused()
        {
            Assert.Equal("5.00 USD", await AIBalanceClient.GetAsync(_service.Url, Key, CancellationToken.None));

            var error = await Assert.ThrowsAsync<AIException>(
                () => AIBalanceClient.GetAsync(_service.Url, "wrong", CancellationToken.None));
            Assert.Contains("401", error.Message);
            Assert.Contains("Invalid API key.", error.Message);
        }

        [Fact]
        public async Task ConversationAnswersFromTheReportAndCarriesFollowUps()
        {
            AIConversation conversation = NewConversation(Key);

            AIChatResult first = await conversation.AskAsync("جمع مبلغ چقدر است؟", CancellationToken.None);
            Assert.Contains("پرسش 1 ", first.Content);
            Assert.Contains("جمع مبلغ چقدر است؟", first.Content);
            Assert.Contains("<td class=\"num\">2000000</td>", first.Content);
            Assert.DoesNotContain("موبایل", first.Content);
            Assert.False(first.Truncated);
            Assert.Equal("test-model", first.Model);
            Assert.StartsWith("اعتبار باقی\u200Cمانده: 4.9", first.BalanceNote);

            AIChatResult second = await conversation.AskAsync("و بیشترین؟", CancellationToken.None);
            Assert.Contains("پرسش 2 ", second.Content);
            Assert.Contains("و بیشترین؟", second.Content);
            Assert.Contains("<td class=\"num\">2000000</td>", second.Content);

            AIChatResult cut = await NewConversation(Key, maxAnswerTokens: 40).AskAsync("q", CancellationToken.None);
            Assert.True(cut.Truncated);
            Assert.Equal(40, cut.Content.Length);
        }

        [Fact]
        public async Task ConversationRefusalsAndCancelsKeepTheHistory()
        {
            var refused = await Assert.ThrowsAsync<AIException>(
                () => NewConversation("wrong").AskAsync("q", CancellationToken.None));
            Assert.Contains("Invalid API key.", refused.Message);
            await Assert.ThrowsAsync<AIException>(
                () => NewConversation(Key, "http://127.0.0.1:" + FreePort() + "/").AskAsync("q", CancellationToken.None));

            AIConversation conversation = NewConversation(Key);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(
                () => conversation.AskAsync("cancelled", new CancellationToken(true)));
            AIChatResult result = await conversation.AskAsync("first", CancellationToken.None);
            Assert.Contains("پرسش 1 ", result.Content);
            Assert.Contains("<td class=\"num\">2000000</td>", result.Content);
        }
    }
}
