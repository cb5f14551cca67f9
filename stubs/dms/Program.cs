// Stand-in for the dealer management system's REST API, for runs and tests here.
// Usage: DmsStub.exe <port> <client secret> <work orders file> <transactions file>
// The work orders file holds one known order a line: work order and its service order id.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DmsStub
{
    public static class Program
    {
        private static readonly HashSet<string> Tokens = new HashSet<string>();

        public static void Main(string[] args)
        {
            string secret = args[1];
            Dictionary<string, string> orders = File.ReadAllLines(args[2])
                .Select(l => l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(p => p.Length == 2)
                .ToDictionary(p => Bare(p[0]), p => p[1]);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("DMS stand-in listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string[] path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                string auth = context.Request.Headers["Authorization"] ?? "";
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath);
                if (path[0] == "token")
                {
                    if (body.Contains(secret))
                    {
                        string token = Guid.NewGuid().ToString("N");
                        Tokens.Add(token);
                        Answer(context, 200, new JObject { ["info"] = token });
                    }
                    else
                    {
                        Answer(context, 401, new JObject { ["error"] = "invalid_client" });
                    }
                }
                else if (auth.StartsWith("Bearer") && !Tokens.Contains(auth.Substring(6).Trim()))
                {
                    Fail(context, 401, "UNAUTHORIZED", "Unknown access token");
                }
                else if (path.Length == 3 && path[0] == "workorders" && path[2] == "check")
                {
                    if (orders.TryGetValue(Bare(path[1]), out string serviceOrderId))
                    {
                        Answer(context, 200, new JObject { ["ok"] = true, ["service_order_id"] = serviceOrderId });
                    }
                    else
                    {
                        Fail(context, 404, "WORK_ORDER_NOT_FOUND", "Work order " + path[1] + " is not known");
                    }
                }
                else if (path.Length == 3 && path[0] == "serviceorders" && path[2] == "transactions")
                {
                    if (!orders.ContainsValue(path[1]))
                    {
                        Fail(context, 404, "SERVICE_ORDER_NOT_FOUND", "Service order " + path[1] + " is not known");
                        continue;
                    }
                    try
                    {
                        File.AppendAllText(args[3], JToken.Parse(body).ToString(Formatting.None) + Environment.NewLine);
                        Answer(context, 200, new JObject { ["ok"] = true });
                    }
                    catch (JsonException ex)
                    {
                        Fail(context, 400, "INVALID_BODY", ex.Message);
                    }
                }
                else
                {
                    Fail(context, 404, "NOT_FOUND", "No such resource");
                }
            }
        }

        private static string Bare(string workOrder)
        {
            return workOrder.StartsWith("WB") ? workOrder.Substring(2) : workOrder;
        }

        private static void Fail(HttpListenerContext context, int status, string code, string message)
        {
            Answer(context, status, new JObject { ["ok"] = false, ["error"] = new JObject { ["code"] = code, ["message"] = message } });
        }

        private static void Answer(HttpListenerContext context, int status, JObject answer)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
