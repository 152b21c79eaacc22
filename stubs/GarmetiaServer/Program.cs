// Stand-in for the site's server, which can't be had here: an HttpListener that answers the two job
// calls of ContentDistributeService (GET and POST /api/distribute/job/{jobId}) from the jobs of a JSON
// file. It serves no pages.
// Usage: GarmetiaServer <jobs.json> [prefix, default http://127.0.0.1:8080/]
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace GarmetiaServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefix = args.Length > 1 ? args[1] : "http://127.0.0.1:8080/";
            Start(prefix, JArray.Parse(File.ReadAllText(args[0])));
            Console.WriteLine("listening on " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts answering on prefix from the given jobs; a save changes them in place.
        /// </summary>
        public static HttpListener Start(string prefix, JArray jobs)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (HttpListenerException)
                    {
                        return;
                    }
                    byte[] answer = Encoding.UTF8.GetBytes(Answer(context.Request, jobs).ToString(Formatting.None));
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static JObject Answer(HttpListenerRequest request, JArray jobs)
        {
            if (string.IsNullOrEmpty(request.Headers["token"]))
            {
                return new JObject { ["code"] = 401, ["message"] = "no token" };
            }
            const string path = "/api/distribute/job/";
            string jobId = request.Url.AbsolutePath.StartsWith(path) ? request.Url.AbsolutePath.Substring(path.Length) : null;
            JObject job = jobs.OfType<JObject>().FirstOrDefault(j => (string)j["jobId"] == jobId);
            if (job == null)
            {
                return new JObject { ["code"] = 404, ["message"] = "job not found" };
            }
            if (request.HttpMethod == "POST")
            {
                using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    JObject save = JObject.Parse(reader.ReadToEnd());
                    job["state"] = save["state"];
                    job["message"] = save["message"];
                    job["result"] = save["result"];
                }
            }
            return new JObject { ["code"] = 200, ["message"] = "success", ["data"] = job };
        }
    }
}
