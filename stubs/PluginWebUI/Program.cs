// Stand-in for the plug-in web UI program: shows no configurator, fetches the session result and unpacks it for the plug-in.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;

namespace BelviLix.PluginWebUI
{
    public static class Program
    {
        private const int Cancelled = 0, Accepted = 1, Failed = 2;

        // Usage: run "<address>" "<title>" "<Continue or empty>" "<download URI>" "<target path>" "<customer>"
        public static int Main(string[] args)
        {
            if (args.Length < 6 || args[0] != "run")
            {
                Console.Error.WriteLine("Usage: BelviLix.PluginWebUI run <address> <title> <Continue or empty> <download URI> <target path> <customer>");
                return Failed;
            }
            try
            {
                // A relative download URI is taken from the configurator's site, as a link on its page would be.
                Uri source = Uri.TryCreate(args[4], UriKind.Absolute, out Uri uri) ? uri : new Uri(new Uri(args[1]), args[4]);
                byte[] data;
                try
                {
                    using (var client = new WebClient())
                    {
                        data = client.DownloadData(source);
                    }
                }
                catch (WebException)
                {
                    return Cancelled;
                }
                // The plug-in reads the files from the folder of the target path.
                string folder = Path.GetDirectoryName(args[5]);
                Directory.CreateDirectory(folder);
                try
                {
                    using (var archive = new ZipArchive(new MemoryStream(data)))
                    {
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            string path = Path.Combine(folder, entry.FullName);
                            Directory.CreateDirectory(Path.GetDirectoryName(path));
                            if (entry.Name.Length > 0)
                            {
                                entry.ExtractToFile(path, true);
                            }
                        }
                    }
                }
                catch (InvalidDataException)
                {
                    File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(source.LocalPath)), data);
                }
                return Accepted;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return Failed;
            }
        }
    }
}
