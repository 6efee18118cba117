// Stand-in for the management portal and the licence server, on HttpListener:
//     mono Portal.exe http://127.0.0.1:8089/ DATA_FOLDER
// Check-update answers the newest VERSION.msi in the data folder, which it serves under /packages/;
// an uninstall check is answered yes for the device ids listed in uninstall.txt there; every licence
// activation is refused. Each request is printed and recorded in requests.log in the data folder.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Portal
{
    class Program
    {
        static void Main(string[] args)
        {
            string prefix = args[0], dataFolder = args[1];
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Portal stand-in on " + prefix + ", data folder " + dataFolder);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context, dataFolder);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        static void Answer(HttpListenerContext context, string dataFolder)
        {
            string path = context.Request.Url.AbsolutePath;
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            string request = path + " " + body;
            Console.WriteLine(DateTime.Now + " " + request);
            File.AppendAllText(Path.Combine(dataFolder, "requests.log"), request + "\n");

            object answer;
            switch (path)
            {
                case "/api/update/check":
                    answer = CheckUpdate(dataFolder);
                    break;
                case "/api/uninstall/check":
                    string listed = Path.Combine(dataFolder, "uninstall.txt");
                    answer = new { uninstall = File.Exists(listed) && File.ReadAllLines(listed).Contains((string)JObject.Parse(body)["DeviceUid"]) };
                    break;
                case "/api/license/activate":
                    answer = new { status = false, message = "License key refused" };
                    break;
                case "/api/heartbeat":
                case "/api/update/notification":
                    answer = new { status = true };
                    break;
                default:
                    string package = Path.Combine(dataFolder, Path.GetFileName(path));
                    if (!path.StartsWith("/packages/") || !File.Exists(package))
                    {
                        context.Response.StatusCode = 404;
                        return;
                    }
                    byte[] bytes = File.ReadAllBytes(package);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    return;
            }
            byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(json, 0, json.Length);
        }

        /// <summary>
        /// The newest VERSION.msi in the data folder, or status false when there is none.
        /// </summary>
        static object CheckUpdate(string dataFolder)
        {
            Version version;
            string newest = Directory.GetFiles(dataFolder, "*.msi")
                .Select(Path.GetFileNameWithoutExtension)
                .Where(name => Version.TryParse(name, out version))
                .OrderByDescending(Version.Parse)
                .FirstOrDefault();
            if (newest == null)
            {
                return new { status = false };
            }
            return new { status = true, data = new { Version = newest, DownloadUrl = "/packages/" + newest + ".msi" } };
        }
    }
}
