// Stand-in for HydraDownloader.exe, the downloader that the tray program starts beside itself
// with every parameter as -key="value". It reads -url and -clientfile, posts the client file to
// url + update/ as the tray program does, fetches every listed file into DownloadTemp/<category>
// beside itself, then moves them into %APSTHOME%/<category>, adds their "category/name" lines to
// the client file and one dated line each to FDAutoUpdaterHistory.txt, and writes
// [config] status to FDAutoUpdate.ini. Exit code: 0 downloaded (status 12), 100 no update
// (status 100), 1 the server could not be reached or answered badly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using HydraDownloaderUI;
using Newtonsoft.Json.Linq;

namespace HydraDownloader
{
    class Program
    {
        static int Main(string[] args)
        {
            Dictionary<String, String> parameters = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
            foreach (String arg in args)
            {
                int eq = arg.IndexOf('=');
                if (eq > 0)
                {
                    parameters[arg.Substring(0, eq).TrimStart('-', '/')] = arg.Substring(eq + 1);
                }
            }
            String home = Environment.GetEnvironmentVariable("APSTHOME");
            String temp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DownloadTemp");
            String clientFile = parameters["clientfile"];
            List<String> names = new List<String>();
            try
            {
                using (WebClient client = new WebClient())
                {
                    Uri url = new Uri(parameters["url"]);
                    JObject update = JObject.Parse(Encoding.UTF8.GetString(client.UploadData(new Uri(url, "update/"), File.ReadAllBytes(clientFile))));
                    foreach (JProperty category in update.Properties())
                    {
                        foreach (JObject item in (JArray)category.Value["filelist"])
                        {
                            String name = category.Name + "/" + (String)item["name"];
                            Directory.CreateDirectory(Path.Combine(temp, category.Name));
                            client.DownloadFile(new Uri(url, (String)item["url"]), Path.Combine(temp, name));
                            names.Add(name);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("download failed: " + e.Message);
                return 1;
            }
            foreach (String name in names)
            {
                String target = Path.Combine(home, name);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Delete(target);
                File.Move(Path.Combine(temp, name), target);
            }
            if (Directory.Exists(temp))
            {
                Directory.Delete(temp, true);
            }
            String held = File.ReadAllText(clientFile);
            String separator = held.Length > 0 && !held.EndsWith("\n") ? Environment.NewLine : String.Empty;
            File.AppendAllText(clientFile, separator + String.Concat(names.Select(name => name + Environment.NewLine)));
            File.AppendAllLines(Path.Combine(home, "FDAutoUpdaterHistory.txt"), names.Select(name => DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " downloaded " + name));
            new operateINIFile(Path.Combine(home, "FDAutoUpdate.ini")).IniWriteValue("config", "status", names.Count > 0 ? "12" : "100");
            return names.Count > 0 ? 0 : 100;
        }
    }
}
