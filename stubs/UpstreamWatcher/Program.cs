// Stand-in for the upstream watcher service, an outside server that can't be had here.
// It serves POST /api/v1/isUp with {"Servers": [url, ...]} and answers a JSON object that maps
// each url to true when an HTTP request to it gets any answer within a short timeout.
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace UpstreamWatcher
{
    internal static class Program
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };

        private static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://localhost:8020/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Upstream watcher listening on " + prefix);
            while (true)
            {
                var context = listener.GetContext();
                Task.Run(() => Answer(context));
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != "/api/v1/isUp")
            {
                response.StatusCode = 404;
                response.Close();
                return;
            }

            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }

            var results = new JObject();
            foreach (var server in JObject.Parse(body)["Servers"] ?? new JArray())
            {
                results[(string)server] = IsUp((string)server);
            }

            var bytes = Encoding.UTF8.GetBytes(results.ToString());
            response.ContentType = "application/json";
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private static bool IsUp(string url)
        {
            try
            {
                using (Client.GetAsync(url).Result)
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
