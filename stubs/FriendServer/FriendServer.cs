// A plain stand-in for the social web platform's friend-list service: answers
// GET /friend_list_client from a JSON file that maps a social id to its friends, each friend an
// array [socialId, partnerId, openId, nickName, pictureUrl].
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace FriendServer
{
    public static class FriendServer
    {
        // Usage: FriendServer <port> <data file>
        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("Listening on http://127.0.0.1:{0}/", args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts answering on 127.0.0.1:port in the background; stop the returned listener to end.
        /// </summary>
        public static HttpListener Start(int port, string dataFile)
        {
            var friends = JsonSerializer.Deserialize<Dictionary<string, string[][]>>(File.ReadAllText(dataFile));
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception) // the listener was stopped
                    {
                        return;
                    }
                    Answer(context, friends);
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Answer(HttpListenerContext context, Dictionary<string, string[][]> friends)
        {
            HttpListenerRequest request = context.Request;
            Console.WriteLine("{0} {1}", request.Url.AbsolutePath, request.Url.Query);
            object answer;
            string[][] list;
            if (request.Url.AbsolutePath != "/friend_list_client")
            {
                context.Response.StatusCode = 404;
                answer = new { error = "not found" };
            }
            else if (friends.TryGetValue(request.QueryString["social_id"] ?? "", out list))
            {
                int page = int.Parse(request.QueryString["page"] ?? "1");
                int pageCount = int.Parse(request.QueryString["page_count"] ?? "10");
                answer = new { return_code = 1, total_count = list.Length, data = list.Skip((page - 1) * pageCount).Take(pageCount) };
            }
            else
            {
                answer = new { return_code = 0 };
            }
            byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
