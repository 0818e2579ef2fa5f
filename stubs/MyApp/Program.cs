// Stand-in for the back-end server application in file mode: polls the temp folder named in
// MyApp.ini for request files and answers them with MyAppServer.
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace MyApp
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // started with an argument (/regserver by the update) it exits at once
            if (args.Length > 0)
                return;

            string folder = AppContext.BaseDirectory;
            string ini = File.ReadAllText(Path.Combine(folder, "MyApp.ini"));
            string path = Path.Combine(folder, ReadIni(ini, "Path"));
            string template = ReadIni(ini, "Template");
            var server = new MyAppServer();

            while (true)
            {
                foreach (string file in Directory.GetFiles(path, template + "*.tmp"))
                {
                    string stem = file.Substring(0, file.Length - 4);
                    try
                    {
                        // claiming by rename: only one server wins
                        File.Move(file, stem + ".wrk");
                    }
                    catch (IOException)
                    {
                        continue;
                    }

                    string request = File.ReadAllText(stem + ".wrk", Encoding.UTF8);
                    File.WriteAllText(stem + ".out", server.ProcessHit(request), Encoding.UTF8);
                    File.WriteAllText(stem + ".ret", "");
                    File.Delete(stem + ".wrk");
                }
                Thread.Sleep(10);
            }
        }

        private static string ReadIni(string ini, string key)
        {
            foreach (string line in ini.Split('\n'))
                if (line.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                    return line.Substring(key.Length + 1).Trim();
            return "";
        }
    }
}
