// Stand-in for the licence server that LicenseManager posts to, for running and testing where that
// server cannot be reached. It listens on 127.0.0.1 only and refuses every request in the form
// LicenseManager reads: it holds no keys and never activates, validates or deactivates a licence.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace VHDBuilder.Stubs
{
    public class LicenseServer : IDisposable
    {
        public const string ActivationRefused = "This licence server stand-in activates no licence key.";
        public const string DeactivationRefused = "This licence server stand-in holds no activation to remove.";

        private readonly HttpListener _listener = new HttpListener();

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            using (new LicenseServer(port))
            {
                Console.WriteLine($"Licence server stand-in listening on http://127.0.0.1:{port}/ (it refuses every request)");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public LicenseServer(int port)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }

                byte[] answer = Encoding.UTF8.GetBytes(Answer(body).ToString());
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        // The refusal for the posted request's action
        private static JObject Answer(string body)
        {
            string action;
            try
            {
                action = (string)JObject.Parse(body)["action"];
            }
            catch (Exception)
            {
                action = null;
            }

            switch (action)
            {
                case "validate":
                    return new JObject { ["valid"] = false };
                case "deactivate":
                    return new JObject { ["success"] = false, ["error"] = DeactivationRefused };
                case "activate":
                    return new JObject { ["success"] = false, ["error"] = ActivationRefused };
                default:
                    return new JObject { ["success"] = false, ["error"] = "Unknown action" };
            }
        }

        public void Dispose() => _listener.Close();
    }
}
