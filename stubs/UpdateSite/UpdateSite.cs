// STAND-IN: not part of Tool Belt. It replaces the maker's update website, which can't be
// reached here, so that update checks (pointed here by TOOLBELT_FEED_URL) have a feed to read.
// It publishes one given ToolBelt.exe: latest.json with that file's own version, SHA-256 and
// size, and the file itself, served on 127.0.0.1 until stopped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace UpdateSite
{
    public static class Site
    {
        /// <summary>mono UpdateSite.exe PATH/TO/ToolBelt.exe [PORT] [NOTES]</summary>
        public static void Main(string[] args)
        {
            if (args.Length < 1) { Console.Error.WriteLine("usage: UpdateSite.exe ToolBelt.exe [port] [notes]"); Environment.Exit(2); }
            int port = args.Length > 1 ? Int32.Parse(args[1]) : 8765;
            string folder = Path.Combine(Path.GetTempPath(), "ToolBeltUpdateSite");
            string baseUrl = "http://127.0.0.1:" + port + "/";
            string version = Publish(args[0], folder, baseUrl, args.Length > 2 ? args[2] : null);
            HttpListener site = Serve(folder, baseUrl);
            Console.WriteLine("Serving Tool Belt " + version + " at " + baseUrl + "latest.json - Enter stops.");
            Console.ReadLine();
            site.Stop();
        }

        /// <summary>Copies the program into the folder and writes latest.json for it;
        /// returns the version published.</summary>
        public static string Publish(string exe, string folder, string baseUrl, string notes)
        {
            Directory.CreateDirectory(folder);
            string copy = Path.Combine(folder, "ToolBelt.exe");
            File.Copy(exe, copy, true);
            string version = AssemblyName.GetAssemblyName(copy).Version.ToString(3);
            string sha;
            using (SHA256 h = SHA256.Create())
            using (FileStream fs = File.OpenRead(copy))
                sha = BitConverter.ToString(h.ComputeHash(fs)).Replace("-", String.Empty).ToLowerInvariant();
            Dictionary<string, object> feed = new Dictionary<string, object>();
            feed["version"] = version;
            feed["published"] = File.GetLastWriteTime(exe).ToString("yyyy-MM-dd");
            feed["notes"] = notes ?? "Tool Belt " + version;
            feed["exe"] = baseUrl + "ToolBelt.exe";
            feed["sha256"] = sha;
            feed["size"] = new FileInfo(copy).Length;
            File.WriteAllText(Path.Combine(folder, "latest.json"), new JavaScriptSerializer().Serialize(feed));
            return version;
        }

        /// <summary>Serves the folder's files by name at baseUrl until the listener is stopped.</summary>
        public static HttpListener Serve(string folder, string baseUrl)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            listener.BeginGetContext(Answer, new object[] { listener, folder });
            return listener;
        }

        private static void Answer(IAsyncResult ar)
        {
            object[] state = (object[])ar.AsyncState;
            HttpListener listener = (HttpListener)state[0];
            HttpListenerContext c;
            try { c = listener.EndGetContext(ar); listener.BeginGetContext(Answer, state); }
            catch (Exception) { return; }
            string file = Path.Combine((string)state[1], Path.GetFileName(c.Request.Url.AbsolutePath));
            if (File.Exists(file))
            {
                byte[] body = File.ReadAllBytes(file);
                c.Response.ContentLength64 = body.Length;
                c.Response.OutputStream.Write(body, 0, body.Length);
            }
            else c.Response.StatusCode = 404;
            c.Response.Close();
        }
    }
}
