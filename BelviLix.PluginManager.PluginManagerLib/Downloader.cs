/*
 * Downloads an install pack's file into a folder with WebClient and checks the result against the
 * pack's declared size. Unless told to overwrite, it picks a free file name. While the file
 * arrives, it reports progress from the file's growing length. Download blocks until the transfer
 * ends, stores the chosen path in FilePath and any failure text in LastError, and returns only a
 * success flag.
 */
using System;
using System.Net;
using System.IO;

namespace BelviLix.PluginManager.PluginManagerLib
{
    public class Downloader
    {   
        public string LastError { get; set; }

        public IDownloadProgressListener ProgressListener { get; set; }

        public string FilePath { get; set; }

        /// <summary>
        /// Returns true only for a non-empty file whose length equals pack.FileSize, or for any
        /// non-empty file when FileSize is 0. Every exception, including a failed write-access
        /// demand, ends as false with its message in LastError.
        /// </summary>
        public bool Download(InstallPack pack, string path, bool overWrite = false)
        {
            bool downloadOk = false;
            using (WebClient webClient = new WebClient())
            {
                try
                {
                    AccessCheck.CheckWriteAccess(path);
                    webClient.Headers.Add(Commons.UserAgent, Commons.UserAgentValue);

                    string fileName = Path.GetFileNameWithoutExtension(pack.FileName);
                    string fileExtension = Path.GetExtension(pack.FileName);
                    // The name is rebuilt from stem and extension so that a number can go between
                    // them: if "setup.msi" exists, the next tries are "setup (2).msi", then "setup
                    // (3).msi", and so on.
                    string filePath = path + "\\" + fileName + fileExtension;
                    if (!overWrite)
                    {
                        int i = 2;
                        while (File.Exists(filePath))
                        {
                            filePath = path + "\\" + fileName + " (" + i.ToString() + ")" + fileExtension;
                            i++;
                        }
                    }
                    FilePath = filePath;

                    TimeSpan updateTime = TimeSpan.FromMilliseconds(100);
                    DateTime refreshTime = DateTime.UtcNow + updateTime;
                    webClient.DownloadFileAsync(new Uri(pack.URL), filePath);

                    // The asynchronous download is waited on by polling IsBusy. The partial file's
                    // length goes to the listener at most once every 100 ms, timed by refreshTime.
                    while (webClient.IsBusy)
                    {
                        if (DateTime.UtcNow > refreshTime)
                        {
                            FileInfo downloadingFile = new FileInfo(filePath);
                            if (ProgressListener != null) { ProgressListener.CurrentProgressStatus(downloadingFile.Length); }
                            refreshTime = DateTime.UtcNow + updateTime;
                        }
                    }

                    FileInfo downloadedFile = new FileInfo(filePath);
                    if (downloadedFile.Length != 0 && (pack.FileSize == 0 || downloadedFile.Length == pack.FileSize))
                    {
                        downloadOk = true;
                    }
                    else if (downloadedFile.Length != 0)
                    {
                        LastError = Properties.Resources.FileSizeNotMatch;
                    }
                    else
                    {
                        LastError = Properties.Resources.DownloadedFileSizeZero;
                    }
                }
                catch (Exception e)
                {
                    LastError = e.Message;
                }
            }
            return downloadOk;
        }

        private void StreamCopy(Stream input, Stream output)
        {
            long progress = 0;
            int bytesWritten = 0;
            byte[] buffer = new byte[4096];
            while ((bytesWritten = input.Read(buffer, 0, 4096)) > 0)
            {
                output.Write(buffer, 0, bytesWritten);
                progress += bytesWritten;
                if (ProgressListener != null) { ProgressListener.CurrentProgressStatus(progress); }
            }
        }
    }
}
