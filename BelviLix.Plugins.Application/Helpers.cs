/*
 * Small shared helpers that keep no state between them: a view-model base that raises property
 * change notifications, a registry string read that keeps the caller's default, a downloader for a
 * unit project's drawing files, and a converter from GDI bitmaps to WPF image sources. Each is
 * used on its own.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BelviLix.Plugins.Models.AHU;
using CommonUtils;

namespace Welvidor.WPFAPI.ViewModels
{
    public class VMBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string propertyName)
        {
            // The null-conditional call skips raising when no handler is attached, and the
            // argument is the changed property's name, as bindings expect it.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

namespace BelviLix.Plugins.Application.Models
{
    public static class Registry
    {
        // Sets value to the string under the key path (which may start with a hive name) and returns true when there is one; otherwise value is left as it was.
        public static bool ReadString(string keyPath, string valueName, ref string value)
        {
            string read = RegistryUtils.ReadString(keyPath, valueName);
            if (read == null)
            {
                return false;
            }
            value = read;
            return true;
        }
    }
}

namespace BelviLix.Plugins.Application.Download
{
    // Downloads the drawing files of the project's units and components from DownloadUri into DownloadPath, under the same relative names.
    public class DownLoadingAssistant
    {
        public string DownloadUri { get; set; }
        public string DownloadPath { get; set; }
        public AhuProject Project { get; set; }

        public void RunDownload()
        {
            using (var client = new WebClient())
            {
                // Takes the units and then their child components, and drops empty drawing names
                // and repeats, so each file is fetched once even when several units share it.
                foreach (string file in Project.Ahus.Concat(Project.Ahus.SelectMany(ahu => ahu.Childs)).Select(ahu => ahu.DxfFileName).Where(name => !string.IsNullOrEmpty(name)).Distinct())
                {
                    string target = Path.Combine(DownloadPath, file);
                    // The file's subfolder is created first, because DownloadFile needs the target
                    // folder to exist.
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // The relative name keeps backslashes on disk but uses forward slashes in the
                    // address: "Dxf\a.dxf" is fetched from DownloadUri + "Dxf/a.dxf" into
                    // DownloadPath\Dxf\a.dxf.
                    client.DownloadFile(DownloadUri + file.Replace('\\', '/'), target);
                }
            }
        }
    }
}

namespace BelviLix.Plugins.Application.Converters
{
    public static class BitmapToImageSource
    {
        public static ImageSource Convert(Bitmap bitmap)
        {
            if (bitmap == null)
            {
                return null;
            }
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                stream.Position = 0;
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the image stays usable after
                // the using block disposes the stream. Freeze then lets other threads use it.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }
    }
}
