// Stand-in for the Telegram Bot API server, not the real service: it answers only the sendMessage
// and sendDocument calls that LorraRel.Notification makes, keeps each message and prints it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TelegramBotApi
{
    public class Message
    {
        public int MessageId { get; set; }
        public string ChatId { get; set; }
        public string Text { get; set; }
        public string FileName { get; set; }
        public string FileContent { get; set; }
    }

    public class BotApiServer
    {
        public List<Message> Messages { get; } = new List<Message>();

        public WebApplication App { get; }

        public BotApiServer(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            App = builder.Build();
            // Only GET is mapped and the token is never checked, while the real sendMessage also
            // accepts POST and answers a wrong token with 401.
            App.MapGet("/bot{token}/sendMessage", (HttpRequest request) => Keep(request, "text", null));
            App.MapPost("/bot{token}/sendDocument", async (HttpRequest request) =>
                await Keep(request, "caption", (await request.ReadFormAsync()).Files["document"]));
        }

        private async Task<IResult> Keep(HttpRequest request, string textName, IFormFile file)
        {
            string chatId = request.Query["chat_id"];
            if (string.IsNullOrEmpty(chatId))
            {
                return Results.Json(new { ok = false, description = "Bad Request: chat_id is empty" }, statusCode: 400);
            }

            // Text and caption are read only from the query string, while the real API also reads
            // them from a form or JSON body.
            string text = request.Query[textName];
            if (textName == "caption" && text?.Length > 1024)
            {
                return Results.Json(new { ok = false, description = "Bad Request: message caption is too long" }, statusCode: 400);
            }

            var message = new Message { ChatId = chatId, Text = text, FileName = file?.FileName };
            if (file != null)
            {
                using (var reader = new StreamReader(file.OpenReadStream()))
                {
                    message.FileContent = await reader.ReadToEndAsync();
                }
            }

            lock (Messages)
            {
                message.MessageId = Messages.Count + 1;
                Messages.Add(message);
            }

            Console.WriteLine($"#{message.MessageId} chat {message.ChatId}:{Environment.NewLine}{message.Text}");
            if (file != null)
            {
                Console.WriteLine($"[{message.FileName}]{Environment.NewLine}{message.FileContent}");
            }

            return Results.Json(new { ok = true, result = message });
        }

        public static void Main(string[] args)
        {
            new BotApiServer(args).App.Run();
        }
    }
}
