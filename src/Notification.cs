/*
 * Posts log notifications to Telegram chats through the bot HTTP API, routing each one by its Type
 * to a project, DevOps or UMKB chat. The constructor fills static URL prefixes and a static
 * HttpClient, so every instance shares the last configuration. Each send method does nothing until
 * a constructor with a bot token has run. Plain messages go by GET to sendMessage. Messages with
 * an attachment go by multipart POST to sendDocument, with the text as caption. Every send
 * swallows any exception, so a failed notification never reaches the caller.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using UMKBCoreAPI.Models.Api.Responses;

namespace LorraRel
{
    public class Notification
    {
        /// <summary>
        /// Chooses the destination chat in GetURL and GetURLFile: Server and Service go to DevOps,
        /// UMKBData goes to UMKB, and every other value goes to the project chat; the value is also
        /// printed in the text.
        /// </summary>
        public enum Type
        {
            Info = 0,
            Server,
            Data,
            RequestData,
            UMKBData,
            Service,
            Controller,
            User,
        }

        /// <summary>
        /// Only printed in the text; it plays no part in routing.
        /// </summary>
        public enum Level
        {
            Info = 0,
            Warning,
            Error,
            Exception,
        }


        /// <summary>
        /// Shared by all instances, it stays null until a constructor receives a non-empty bot
        /// token, and that null is what turns every send into a no-op.
        /// </summary>
        private static HttpClient client;
        
        /// <summary>
        /// Each prefix ends with an open text= or caption= query value and stays null when its chat
        /// id was not given.
        /// </summary>
        private static string urlProjectChat;
        private static string urlProjectChatAndFile;
        
        private static string urlDevOpsChat;
        private static string urlDevOpsChatAndFile;
        
        private static string urlUMKBChat;
        private static string urlUMKBChatAndFile;
        
        
        /// <summary>
        /// For Data, Warning and "x" this gives three lines: "Type: Data", "Level: Warning",
        /// "Message: x".
        /// </summary>
        private string BuildText(Type type, Level level, string message)
        {
            return $"Type: {type}{Environment.NewLine}" +
                   $"Level: {level}{Environment.NewLine}" +
                   $"Message: {message}";
        }
        
        /// <summary>
        /// Two-line form for callers that append their own lines after the level.
        /// </summary>
        private string BuildText(Type type, Level level)
        {
            return $"Type: {type}{Environment.NewLine}" +
                   $"Level: {level}";
        }
        
        /// <summary>
        /// When the chosen chat was not configured this returns null, so the concatenated URI is
        /// only the escaped text; an HttpClient without a base address rejects that, and the send's
        /// catch swallows it.
        /// </summary>
        private string GetURL(Type type)
        {
            switch (type)
            {
                case Type.Server:
                    return urlDevOpsChat;
                case Type.Service:
                    return urlDevOpsChat;
                case Type.UMKBData:
                    return urlUMKBChat;
                default:
                    return urlProjectChat;
            }
        }
        
        /// <summary>
        /// Must keep the same Type-to-chat mapping as GetURL, so text and file notifications of one
        /// type land in the same chat.
        /// </summary>
        private string GetURLFile(Type type)
        {
            switch (type)
            {
                case Type.Server:
                    return urlDevOpsChatAndFile;
                case Type.Service:
                    return urlDevOpsChatAndFile;
                case Type.UMKBData:
                    return urlUMKBChatAndFile;
                default:
                    return urlProjectChatAndFile;
            }
        }
        
        
        /// <summary>
        /// Escaping turns the newlines and spaces of the built text into a valid query value; the
        /// response is not read.
        /// </summary>
        public async Task SendText(Type type, Level level, string message) 
        {
            if (client == null)
            {
                return;
            }
            
            try
            {
                await client.GetAsync(GetURL(type) + Uri.EscapeDataString(BuildText(type, level, message)));
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Sends the exception's message and stack trace as the message body; a null stack trace
        /// prints as empty.
        /// </summary>
        public async Task SendText(Type type, Level level, Exception ex) 
        {
            if (client == null)
            {
                return;
            }
            
            try
            {
                await client.GetAsync(GetURL(type) + Uri.EscapeDataString(BuildText(type, level, $"Exception: {ex.Message}{Environment.NewLine}" +
                                                                            $"StackTrace: {ex.StackTrace}")));
            }
            catch
            {
                // ignored
            }
        }
        
        /// <summary>
        /// The stream is sent from its current position. Disposing the multipart content disposes
        /// the StreamContent and with it the caller's FileStream, so the stream cannot be reused
        /// after this call.
        /// </summary>
        public async Task SendTextAndFile(Type type, Level level, string message, FileStream file, string fileName = "Request.txt") 
        {
            if (client == null)
            {
                return;
            }
            
            using (var content = new MultipartFormDataContent())
            {
                try
                {
                    // "document" is the multipart field name that sendDocument reads the
                    // attachment from.
                    content.Add(new StreamContent(file), "document", fileName);

                    await client.PostAsync(GetURLFile(type) + Uri.EscapeDataString(BuildText(type, level, message)), content);
                    
                    return;
                }
                catch
                {
                    // ignored
                }
            }
        }
        
        /// <summary>
        /// Wraps the string as UTF-8 bytes so it is attached as a text/plain file without needing a
        /// stream on disk.
        /// </summary>
        public async Task SendTextAndFile(Type type, Level level, string message, string stringFile, string fileName = "Request.txt") 
        {
            if (client == null)
            {
                return;
            }

            using (var content = new MultipartFormDataContent())
            using (var streamContent = new StreamContent(new MemoryStream(Encoding.UTF8.GetBytes(stringFile))))
            {
                try
                {
                    streamContent.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
                    content.Add(streamContent, "document", fileName);

                    await client.PostAsync(GetURLFile(type) + Uri.EscapeDataString(BuildText(type, level, message)), content);
                    
                    return;
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// When controllerName is not passed, the compiler fills in the calling member's name. The
        /// request arguments are serialized with the shared options and attached as Request.txt; a
        /// null requestArgs serializes to the text null.
        /// </summary>
        public async Task SendTextAndFileControllerException(Type type, Level level, Exception ex, object requestArgs, [CallerMemberName] string controllerName = null) 
        {
            if (client == null)
            {
                return;
            }

            // The stack trace is appended outside BuildText, so it follows the Message line, and a
            // long trace easily pushes the text past the caption limit checked below.
            var text = BuildText(type, level, $"ControllerName: {controllerName}{Environment.NewLine}" +
                                                          $"Exception: {ex.Message}") + Environment.NewLine +
                          $"StackTrace: {ex.StackTrace}";
            
            using (var content = new MultipartFormDataContent())
            using (var streamContent = new StreamContent(new MemoryStream(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(requestArgs, Constants.SerializeOption)))))
            {
                try
                {
                    streamContent.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
                    // The request arguments always use this fixed file name, unlike
                    // SendTextAndFile, where the name is a parameter.
                    content.Add(streamContent, "document", "Request.txt");

                    // Telegram rejects a caption over 1024 characters, so a long stack trace is cut there.
                    await client.PostAsync(GetURLFile(type) + Uri.EscapeDataString(text.Length > 1024 ? text.Substring(0, 1024) : text), content);
                    
                    return;
                }
                catch
                {
                    // ignored
                }
            }
        }
        
        /// <summary>
        /// Statuses 400 to 599 give RequestData with Error, 201 to 299 give RequestData with
        /// Warning, and 200 or anything else, such as 302, gives Info. GetURLFile routes neither
        /// type specially, so every response lands in the project chat; for example, 204 gives
        /// RequestData, Warning, project chat.
        /// </summary>
        public async Task SendTextAndFileControllerResponse(int status, Alert alert, object requestArgs, [CallerMemberName] string controllerName = null) 
        {
            if (client == null)
            {
                return;
            }

            Type type;
            Level level;

            // The 5xx and 4xx branches produce the same pair, Error level for both.
            if (status >= 500 && status <= 599)
            {
                type = Type.RequestData;
                level = Level.Error;
            }
            else if (status >= 400 && status <= 499)
            {
                type = Type.RequestData;
                level = Level.Error;
            }
            else if (status > 200 && status <= 299)
            {
                type = Type.RequestData;
                level = Level.Warning;
            }
            else
            {
                type = Type.Info;
                level = Level.Info;
            }
            
            
            // The alert object is serialized as JSON into the Message line, after the controller
            // name.
            var text = BuildText(type, level) + Environment.NewLine +
                                       $"ControllerName: {controllerName}{Environment.NewLine}" +
                                       $"Message: {JsonSerializer.Serialize(alert, Constants.SerializeOption)}";
            
            using (var content = new MultipartFormDataContent())
            using (var streamContent = new StreamContent(new MemoryStream(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(requestArgs, Constants.SerializeOption)))))
            {
                try
                {
                    streamContent.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
                    content.Add(streamContent, "document", "Request.txt");

                    await client.PostAsync(GetURLFile(type) + Uri.EscapeDataString(text), content);
                    
                    return;
                }
                catch
                {
                    // ignored
                }
            }
        }
        
        
        /// <summary>
        /// An empty bot token returns before touching any static field, leaving an earlier
        /// configuration, or the null client, as it was. With a token, at least one chat id must be
        /// non-empty, or an ArgumentException is thrown.
        /// </summary>
        public Notification(string botToken, string projectChat, string devOpsChat, string UMKBChat, string apiUrl = "https://api.telegram.org")
        {
            if (string.IsNullOrEmpty(botToken))
            {
                return;
            }

            if (string.IsNullOrEmpty(projectChat) && string.IsNullOrEmpty(devOpsChat) && string.IsNullOrEmpty(UMKBChat))
            {
                throw new ArgumentException("All chat ids are empty");
            }
            
            // Only chats that were given get URLs; the others keep whatever an earlier instance
            // set.
            if (!string.IsNullOrEmpty(projectChat))
            {
                // The URL ends with "text=" or "caption=" so callers append the built text,
                // escaped, as the query value.
                urlProjectChat = $"{apiUrl}/bot{botToken}/sendMessage?chat_id={projectChat}&text=";
                urlProjectChatAndFile = $"{apiUrl}/bot{botToken}/sendDocument?chat_id={projectChat}&caption=";
            }

            if (!string.IsNullOrEmpty(devOpsChat))
            {
                urlDevOpsChat = $"{apiUrl}/bot{botToken}/sendMessage?chat_id={devOpsChat}&text=";
                urlDevOpsChatAndFile = $"{apiUrl}/bot{botToken}/sendDocument?chat_id={devOpsChat}&caption=";
            }

            if (!string.IsNullOrEmpty(UMKBChat))
            {
                urlUMKBChat = $"{apiUrl}/bot{botToken}/sendMessage?chat_id={UMKBChat}&text=";
                urlUMKBChatAndFile = $"{apiUrl}/bot{botToken}/sendDocument?chat_id={UMKBChat}&caption=";
            }

            // Created last, so the client becomes non-null only once the URL prefixes exist; each
            // constructor call with a token replaces the shared client.
            client = new HttpClient();
        }
        
    }
}
