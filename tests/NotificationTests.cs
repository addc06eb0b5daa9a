/*
 * Tests Notification against the Bot API stub, which runs in-process and is started once for the
 * class. Each test awaits a send, then reads what the stub recorded: the chat, the text and any
 * attachment. The text is checked against lines such as Type, Level and Message joined by the
 * platform newline. The stub records a message before it answers, so after each await the newest
 * entry belongs to that test.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TelegramBotApi;
using UMKBCoreAPI.Models.Api.Responses;
using Xunit;

namespace LorraRel.Tests
{
    public class BotApiFixture : IAsyncLifetime
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port, and after StartAsync App.Urls holds the bound
        /// address that the tests use.
        /// </summary>
        public BotApiServer Server { get; } = new BotApiServer(new[] { "--urls", "http://127.0.0.1:0" });

        public Task InitializeAsync()
        {
            return Server.App.StartAsync();
        }

        public Task DisposeAsync()
        {
            return Server.App.StopAsync();
        }
    }

    /// <summary>
    /// Notification keeps its routes and client in static fields, so all its tests stand in this one
    /// class, which xunit runs one test at a time.
    /// </summary>
    public class NotificationTests : IClassFixture<BotApiFixture>
    {
        private const string ProjectChat = "-1001";
        private const string DevOpsChat = "-1002";
        private const string UMKBChat = "-1003";

        private readonly BotApiServer server;
        private readonly Notification notification;

        public NotificationTests(BotApiFixture fixture)
        {
            server = fixture.Server;
            notification = new Notification("1:token", ProjectChat, DevOpsChat, UMKBChat, server.App.Urls.First());
        }

        private Message Last => server.Messages.Last();

        private static string Lines(params string[] lines)
        {
            return string.Join(Environment.NewLine, lines);
        }

        private static void Throw(int depth)
        {
            if (depth > 0)
            {
                Throw(depth - 1);
            }
            // The & and # check that the text arrives whole: the stub reads it from the query
            // string, where unencoded & would split it and # would cut it off.
            throw new InvalidOperationException("boom & #1");
        }

        private static Exception Thrown()
        {
            try
            {
                // Sixteen nested frames make the exception text longer than 1024 characters, which
                // SendsControllerException needs because its Substring(0, 1024) would throw on a
                // shorter text.
                Throw(15);
            }
            catch (Exception ex)
            {
                return ex;
            }
            return null;
        }

        [Theory]
        [InlineData(Notification.Type.Server, DevOpsChat)]
        [InlineData(Notification.Type.Service, DevOpsChat)]
        [InlineData(Notification.Type.UMKBData, UMKBChat)]
        [InlineData(Notification.Type.User, ProjectChat)]
        public async Task SendsTextAndStringFileToTheChatOfTheType(Notification.Type type, string chat)
        {
            // Server and Service go to the DevOps chat, UMKBData to the UMKB chat and User to the
            // project chat. The + checks encoding, because an unencoded + in a query reads as a
            // space.
            var text = Lines($"Type: {type}", "Level: Warning", "Message: disk 95% full & rising #2 + logs");

            await notification.SendText(type, Notification.Level.Warning, "disk 95% full & rising #2 + logs");
            Assert.Equal((chat, text), (Last.ChatId, Last.Text));

            await notification.SendTextAndFile(type, Notification.Level.Warning, "disk 95% full & rising #2 + logs", "file body");
            Assert.Equal((chat, text, "Request.txt", "file body"), (Last.ChatId, Last.Text, Last.FileName, Last.FileContent));
        }

        [Fact]
        public async Task SendsException()
        {
            var ex = Thrown();

            await notification.SendText(Notification.Type.Server, Notification.Level.Exception, ex);

            Assert.Equal(Lines("Type: Server", "Level: Exception", "Message: Exception: boom & #1", "StackTrace: " + ex.StackTrace), Last.Text);
        }

        [Fact]
        public async Task SendsFileStream()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "file content");

            using (var file = File.OpenRead(path))
            {
                await notification.SendTextAndFile(Notification.Type.Data, Notification.Level.Info, "upload #3", file, "data.txt");
            }
            File.Delete(path);

            Assert.Equal((Lines("Type: Data", "Level: Info", "Message: upload #3"), "data.txt", "file content"), (Last.Text, Last.FileName, Last.FileContent));
        }

        [Fact]
        public async Task SendsControllerException()
        {
            var ex = Thrown();

            await notification.SendTextAndFileControllerException(Notification.Type.Controller, Notification.Level.Exception, ex, new { Name = "Иван", Note = (string)null });

            // The expected caption is cut to 1024 characters, the stub's caption limit.
            // ControllerName is the name of the calling test method.
            Assert.Equal(Lines("Type: Controller", "Level: Exception", "Message: ControllerName: SendsControllerException", "Exception: boom & #1", "StackTrace: " + ex.StackTrace).Substring(0, 1024), Last.Text);
            // The null Note property is left out of the JSON, and the Cyrillic name stays
            // unescaped.
            Assert.Equal(("Request.txt", "{\"Name\":\"Иван\"}"), (Last.FileName, Last.FileContent));
        }

        /// <summary>
        /// Statuses 400 to 599 give RequestData and Error, and 201 to 299 give RequestData and
        /// Warning. The tested 200, 300 and 600 give Info, and every case goes to the project chat.
        /// </summary>
        [Theory]
        [InlineData(500, "RequestData", "Error")]
        [InlineData(599, "RequestData", "Error")]
        [InlineData(400, "RequestData", "Error")]
        [InlineData(499, "RequestData", "Error")]
        [InlineData(201, "RequestData", "Warning")]
        [InlineData(299, "RequestData", "Warning")]
        [InlineData(200, "Info", "Info")]
        [InlineData(300, "Info", "Info")]
        [InlineData(600, "Info", "Info")]
        public async Task SendsControllerResponseByStatus(int status, string type, string level)
        {
            await notification.SendTextAndFileControllerResponse(status, new Alert { Message = "not found #7" }, new { Id = 7 });

            Assert.Equal(Lines($"Type: {type}", $"Level: {level}", "ControllerName: SendsControllerResponseByStatus", "Message: {\"Message\":\"not found #7\"}"), Last.Text);
            Assert.Equal((ProjectChat, "Request.txt", "{\"Id\":7}"), (Last.ChatId, Last.FileName, Last.FileContent));
        }

        [Theory]
        [InlineData("1:token", typeof(ArgumentException))]
        [InlineData("", null)]
        public void ChecksChatIdsOnlyWhenATokenIsGiven(string token, Type expected)
        {
            // With a token, the empty and null chat ids must throw ArgumentException, while an
            // empty token skips that check.
            var ex = Record.Exception(() => new Notification(token, "", null, ""));

            Assert.Equal(expected, ex?.GetType());
        }
    }
}
