/*
 * Runs a sample series of sends through a Notification built with a token, three chat ids and the
 * Bot API address from the first argument. It sends a plain warning, two caught exceptions, a file
 * stream, a text turned into a file, and a controller response. Each send is awaited before the
 * next, so the messages go out in this order. The exceptions are thrown and caught only so that
 * they carry a stack trace.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using LorraRel;
using UMKBCoreAPI.Models.Api.Responses;

namespace Example
{
    public class Program
    {
        /// <summary>
        /// Arguments: the Bot API address, a message, and the path of a file to attach.
        /// </summary>
        public static async Task Main(string[] args)
        {
            var notification = new Notification("123456:example-token", "-1001", "-1002", "-1003", args[0]);
            var requestArgs = new { UserId = 42, Query = "отчёт за месяц" };

            await notification.SendText(Notification.Type.Server, Notification.Level.Warning, args[1]);

            try
            {
                throw new InvalidOperationException("Service is not responding");
            }
            catch (Exception ex)
            {
                await notification.SendText(Notification.Type.Service, Notification.Level.Exception, ex);
            }

            // The stream is disposed only after the awaited upload finishes, so the send can read
            // it to its end.
            using (var file = File.OpenRead(args[2]))
            {
                await notification.SendTextAndFile(Notification.Type.UMKBData, Notification.Level.Info, args[1], file, Path.GetFileName(args[2]));
            }

            await notification.SendTextAndFile(Notification.Type.Data, Notification.Level.Info, args[1], "Line one" + Environment.NewLine + "Line two");

            try
            {
                throw new ArgumentException("UserId is out of range");
            }
            catch (Exception ex)
            {
                await notification.SendTextAndFileControllerException(Notification.Type.Controller, Notification.Level.Exception, ex, requestArgs);
            }

            // By the status mapping the tests check, 404 falls in 400 to 499 and goes out as
            // RequestData with level Error.
            await notification.SendTextAndFileControllerResponse(404, new Alert { Message = "User not found" }, requestArgs);
        }
    }
}
