// Stand-in for the product-master web API, which can't be had here: a small working replacement.
// mono ProductMasterApi.exe <port> <user> <password> <records file>, listening on 127.0.0.1 only.
// POST /token (form username, password, grant_type=password) issues a bearer token; POST /api/productmaster
// with an issued token appends the JSON body as one line to the records file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace ProductMasterApi
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var tokens = new HashSet<string>();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("product-master stand-in listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string body = new StreamReader(context.Request.InputStream).ReadToEnd().Trim();
                string path = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
                string auth = context.Request.Headers["Authorization"] ?? "";
                int status = 404;
                string answer = "";
                if (path == "POST /token")
                {
                    var form = body.Split('&').Select(pair => pair.Split('=')).ToDictionary(pair => pair[0], pair => Uri.UnescapeDataString(pair.Last()));
                    if (form.TryGetValue("username", out string user) && user == args[1] && form.TryGetValue("password", out string password) && password == args[2] && form.TryGetValue("grant_type", out string grant) && grant == "password")
                    {
                        string token = Guid.NewGuid().ToString("N");
                        tokens.Add(token);
                        status = 200;
                        answer = "{\"access_token\":\"" + token + "\",\"token_type\":\"bearer\",\"expires_in\":86399}";
                    }
                    else
                    {
                        status = 400;
                        answer = "{\"error\":\"invalid_grant\"}";
                    }
                }
                else if (path == "POST /api/productmaster")
                {
                    if (!auth.StartsWith("bearer ", StringComparison.OrdinalIgnoreCase) || !tokens.Contains(auth.Substring(7)))
                    {
                        status = 401;
                    }
                    else if (body.Length == 0)
                    {
                        status = 400;
                    }
                    else
                    {
                        File.AppendAllText(args[3], body + Environment.NewLine);
                        Console.WriteLine(body);
                        status = 200;
                    }
                }
                try
                {
                    context.Response.StatusCode = status;
                    byte[] bytes = Encoding.UTF8.GetBytes(answer);
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
                catch (ObjectDisposedException)
                {
                    // HttpListener has already answered this request itself (411 for a POST without a length)
                }
            }
        }
    }
}
