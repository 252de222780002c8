// Stand-in for the update server that the tray program and the downloader ask at url.
// Usage: UpdateServer.exe http://127.0.0.1:PORT/ FOLDER
// FOLDER holds one subfolder of update files per category. POST update/ takes the client file
// (one "category/name" a line: the files the client already holds) and answers, for every
// category, the files of its subfolder that the client file does not name, with their size and
// the address they are fetched from; GET files/<category>/<name> serves such a file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace UpdateServer
{
    class Program
    {
        static readonly String[] categories = { "framework", "phonedll", "driver", "firmware", "deviceprofile" };

        static void Main(string[] args)
        {
            Uri root = new Uri(args[0]);
            String folder = Path.GetFullPath(args[1]);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Serving {0} at {1}", folder, root);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    answer(context, root, folder);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        static void answer(HttpListenerContext context, Uri root, String folder)
        {
            String path = context.Request.Url.AbsolutePath.Substring(root.AbsolutePath.Length);
            Console.WriteLine("{0} {1}", context.Request.HttpMethod, path);
            byte[] body = null;
            if (context.Request.HttpMethod == "POST" && path == "update/")
            {
                String clientFile = new StreamReader(context.Request.InputStream).ReadToEnd();
                HashSet<String> held = new HashSet<String>(clientFile.Split('\r', '\n').Select(line => line.Trim()), StringComparer.OrdinalIgnoreCase);
                JObject update = new JObject();
                foreach (String category in categories)
                {
                    JArray filelist = new JArray();
                    String dir = Path.Combine(folder, category);
                    foreach (String file in Directory.Exists(dir) ? Directory.GetFiles(dir).OrderBy(f => f) : Enumerable.Empty<String>())
                    {
                        String name = Path.GetFileName(file);
                        if (!held.Contains(category + "/" + name))
                        {
                            filelist.Add(new JObject { { "name", name }, { "size", new FileInfo(file).Length }, { "url", new Uri(root, "files/" + category + "/" + Uri.EscapeDataString(name)).ToString() } });
                        }
                    }
                    update[category] = new JObject { { "filelist", filelist } };
                }
                body = Encoding.UTF8.GetBytes(update.ToString());
                context.Response.ContentType = "application/json";
            }
            else if (context.Request.HttpMethod == "GET" && path.StartsWith("files/"))
            {
                String file = Path.Combine(folder, Uri.UnescapeDataString(path.Substring("files/".Length)));
                if (File.Exists(file))
                {
                    body = File.ReadAllBytes(file);
                }
            }
            if (body == null)
            {
                context.Response.StatusCode = 404;
                return;
            }
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
