/*
 * Drives the plugin manager readers and comparers through XML lists written to a temp folder and
 * read back by file URL. Each test gets its own Folder from the constructor. Dispose deletes it
 * along with the LocalMachine subtrees the tests write under, so every test starts without the
 * location list value and the install entries. Pack and PackList build install pack lists,
 * WriteLocations builds the location list and registers its URL, and SetRegistryValue is also used
 * by the other test classes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BelviLix.PluginManager.PluginManagerLib;
using Microsoft.Win32;
using Xunit;

namespace BelviLix.Tests
{
    /// <summary>
    /// DisableParallelization keeps this collection from running alongside other collections, and
    /// xUnit runs the tests of one collection one after another, so classes in "Registry" never
    /// write the same registry keys at once.
    /// </summary>
    [CollectionDefinition("Registry", DisableParallelization = true)]
    public class RegistryCollection { }

    /// <summary>
    /// Update lists written into a temporary folder and read through file URLs; the location list URL
    /// comes from the registry value that LocationReader reads.
    /// </summary>
    [Collection("Registry")]
    public class PluginManagerTests : IDisposable
    {
        /// <summary>
        /// GuidA is registered below as installed and named as replaced by the "Update" and
        /// "Swedish" packs; GuidF is registered as the current Connect install.
        /// </summary>
        public const string GuidA = "{11111111-1111-1111-1111-111111111111}";
        public const string GuidF = "{66666666-6666-6666-6666-666666666666}";
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string ConnectKey = @"SOFTWARE\Welvidor Oy\DalneNex Connect";
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so each test gets a new folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public PluginManagerTests()
        {
            Directory.CreateDirectory(Folder);
        }

        public void Dispose()
        {
            // Runs after every test; the false arguments let keys a test never wrote be skipped
            // without an exception.
            Directory.Delete(Folder, true);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Welvidor Oy", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Wow6432Node", false);
        }

        /// <summary>Writes a file, with the XML elements on lines of their own as in the served lists.</summary>
        private string Write(string name, string content)
        {
            string path = Path.Combine(Folder, name);
            // Puts a line break between adjacent tags unless the second one closes, so
            // "<a><b>x</b></a>" becomes "<a>\n<b>x</b></a>".
            File.WriteAllText(path, Regex.Replace(content, "><(?!/)", ">\n<"));
            // The result is a file URL, in which spaces, for instance, become %20.
            return new Uri(path).AbsoluteUri;
        }

        internal static void SetRegistryValue(string key, string name, string value)
        {
            // CreateSubKey opens the key or creates it with any missing parents; the using block
            // closes the handle.
            using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(key))
            {
                regKey.SetValue(name, value);
            }
        }

        public static string Pack(string id, string name, string version = "1.0.0.0", string cpu = "", string min = "2000", string max = "", string disciplines = "<string>Ventilation</string>", string replaces = "")
        {
            // The URL is written percent-encoded, so readers must decode it. cpu, disciplines and
            // replaces go in as raw XML, hence the "<string>…</string>" arguments, and a null id
            // gives an empty Id element.
            return $"<InstallPack><Id>{id}</Id><PluginName>{name}</PluginName><Version>{version}</Version><FileName>{name}.msi</FileName>"
                + $"<URL>file%3A%2F%2F%2Ftmp%2F{name}.msi</URL><CpuArchitecture>{cpu}</CpuArchitecture><Disciplines>{disciplines}</Disciplines><Replaces>{replaces}</Replaces>"
                + $"<Programs><ProgramVersion><ProgramName>mcaca</ProgramName><ProgramMinVersion>{min}</ProgramMinVersion>"
                + (max == "" ? "" : $"<ProgramMaxVersion>{max}</ProgramMaxVersion>") + "</ProgramVersion></Programs></InstallPack>";
        }

        public static string PackList(params string[] packs)
        {
            return "<InstallPackArray><products>" + string.Concat(packs) + "</products></InstallPackArray>";
        }

        /// <summary>Writes the location list with the given lists for the location "Obrevel" and points the registry at it.</summary>
        internal void WriteLocations(string pluginsUrl, string localizationsUrl = "none")
        {
            // Only the mcaca program of the first location gets these URLs; the mcrev entry and
            // the second location without programs let the tests check that a reader keeps to its
            // own program.
            string lists = $"<List><ListName>plugins</ListName><URL>{pluginsUrl}</URL></List><List><ListName>localizations</ListName><URL>{localizationsUrl}</URL></List>";
            string url = Write("locations.xml", "<Locations>"
                + "<Location><Name>Obrevel</Name><Programs>"
                + "<Program><ProgramName>mcrev</ProgramName><Lists><List><ListName>plugins</ListName><URL>revit</URL></List></Lists></Program>"
                + $"<Program><ProgramName>mcaca</ProgramName><Lists>{lists}</Lists></Program></Programs></Location>"
                + "<Location><Name>Other</Name><Programs/></Location></Locations>");
            // The readers find the location list through this registry value.
            SetRegistryValue(Commons.CheckForUpdatesRegKey, Commons.LocationListURLRegValue, url);
        }

        [Fact]
        public void LocationReaderReadsTheLocationsAndTheListsOfItsPlatform()
        {
            WriteLocations("file:///tmp/plugins%20list.xml");
            // The reader is given "aca" and is expected to pick the mcaca entry.
            LocationReader reader = new LocationReader { Program = "aca" };
            reader.ReadLocations();

            Assert.Equal(new[] { "Obrevel", "Other" }, reader.GetLocations());
            Location location = reader.GetLocation("Obrevel");
            // The encoded space in the URL comes back decoded.
            Assert.Equal("file:///tmp/plugins list.xml", location.ListURLs["plugins"]);
            Assert.Equal(2, location.ListURLs.Count);
            // A location without programs has an empty list map, not null.
            Assert.Empty(reader.GetLocation("Other").ListURLs);
            Assert.Null(reader.GetLocation("Missing"));
        }

        [Fact]
        public void ReadersReportUnreachableAndBrokenLists()
        {
            string missing = new Uri(Path.Combine(Folder, "missing.xml")).AbsoluteUri;
            string broken = Write("broken.xml", "<Locations><Location><Name>x</Name>");

            // Dispose removed the registry value, so this read has no URL at all; after it come a
            // URL to a file that does not exist and one to XML whose elements are never closed,
            // and every reader must report each as ApplicationException.
            Assert.Throws<ApplicationException>(() => new LocationReader().ReadLocations());
            SetRegistryValue(Commons.CheckForUpdatesRegKey, Commons.LocationListURLRegValue, missing);
            Assert.Throws<ApplicationException>(() => new LocationReader { Program = "aca" }.ReadLocations());
            SetRegistryValue(Commons.CheckForUpdatesRegKey, Commons.LocationListURLRegValue, broken);
            Assert.Throws<ApplicationException>(() => new LocationReader { Program = "aca" }.ReadLocations());
            Assert.Throws<ApplicationException>(() => FileUpdateReader.ReadFileUpdates(missing));
            Assert.Throws<ApplicationException>(() => FileUpdateReader.ReadFileUpdates(broken));
            Assert.Throws<ApplicationException>(() => InstallPackReader.ReadPluginUpdates(broken));
        }

        [Fact]
        public void InstallPackCompareSortsPluginsIntoAvailableUpdatedAndInstalled()
        {
            // GuidA's uninstall entry makes it an installed plugin.
            SetRegistryValue(UninstallKey + "\\" + GuidA, "DisplayName", "A");
            // A subkey whose name is not a GUID, under the 32-bit view's uninstall key, must be
            // ignored.
            SetRegistryValue(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\NotAGuid", "DisplayName", "X");
            // Marks GuidF as installed through the Connect key.
            SetRegistryValue(ConnectKey, "CurrentGuidForAca2020", GuidF);
            // With host version 2020.1 and Ventilation: "Installed" matches GuidA though written
            // in lower case without braces; "Update" replaces GuidA, and its "bad" entry is not a
            // GUID; "New" fits 2020.1 to 2021; "HotfixTooNew", "HotfixTooOld" and "TooOld" fall
            // outside the version range; "Cpu32" is 32-bit; "Electrical" and "AllDisciplines" stay
            // out until all disciplines are selected; "NoId" has the id "null".
            string plugins = Write("plugins.xml", PackList(
                Pack(GuidA.Trim('{', '}').ToLower(), "Installed"),
                Pack("22222222-2222-2222-2222-222222222222", "Update", replaces: $"<string>{GuidA}</string><string>bad</string>"),
                Pack("33333333-3333-3333-3333-333333333333", "New", cpu: "64-bit", min: "2020.1", max: "2021"),
                Pack("44444444-4444-4444-4444-444444444444", "Cpu32", cpu: "32-bit"),
                Pack("55555555-5555-5555-5555-555555555555", "HotfixTooNew", min: "2020.2"),
                Pack("77777777-7777-7777-7777-777777777777", "HotfixTooOld", max: "2020.0"),
                Pack("88888888-8888-8888-8888-888888888888", "TooOld", max: "2019"),
                Pack("99999999-9999-9999-9999-999999999999", "Electrical", disciplines: "<string>Electrical</string>"),
                Pack("AAAAAAAA-AAAA-AAAA-AAAA-AAAAAAAAAAAA", "AllDisciplines", cpu: "All", disciplines: ""),
                Pack("null", "NoId"),
                Pack(GuidF, "Connect")));
            // Localizations: "Finnish" is new, "Swedish" replaces GuidA, and "German" needs at
            // least 2021.
            string localizations = Write("localizations.xml", PackList(
                Pack("BBBBBBBB-BBBB-BBBB-BBBB-BBBBBBBBBBBB", "Finnish"),
                Pack("CCCCCCCC-CCCC-CCCC-CCCC-CCCCCCCCCCCC", "Swedish", replaces: $"<string>{GuidA}</string>"),
                Pack("DDDDDDDD-DDDD-DDDD-DDDD-DDDDDDDDDDDD", "German", min: "2021")));
            InstallPackCompare compare = new InstallPackCompare
            {
                SelectedProgram = "mcaca",
                SelectedProgramVersion = "2020.1",
                Location = new Location { ListURLs = new System.Collections.Generic.Dictionary<string, string> { { "plugins", plugins }, { "localizations", localizations } } },
                Disciplines = new[] { "Ventilation" }
            };

            compare.CheckPlugins();
            // Only New is offered. Update is in UpdatedPlugins with GuidA as the install it
            // replaces, and Installed and Connect count as installed, in list order.
            Assert.Equal(new[] { "New" }, compare.AvailablePlugins.Select(p => p.PluginName));
            Assert.Equal(GuidA, compare.UpdatedPlugins.Single(p => p.PluginName == "Update").PreviousInstallGuid);
            Assert.Equal(new[] { "Installed", "Connect" }, compare.InstalledPlugins.Select(p => p.PluginName));

            compare.CheckLocalizations();
            // CheckLocalizations rebuilds the same result lists from the localizations list, so
            // the plugin results are gone.
            Assert.Equal("Finnish", compare.AvailablePlugins.Single().PluginName);
            Assert.Equal("Swedish", compare.UpdatedPlugins.Single().PluginName);

            // The disciplines are given in reverse order, yet the results still follow the order
            // of the pack list.
            compare.Disciplines = Utility.AllDisciplines().Reverse().ToList();
            compare.CheckPlugins();
            Assert.Equal(new[] { "New", "Electrical", "AllDisciplines" }, compare.AvailablePlugins.Select(p => p.PluginName));
            // With true, installed, updated and id-less packs join the available ones, while the
            // packs outside the CPU or version range still stay out.
            compare.CheckPlugins(true);
            Assert.Equal(new[] { "Installed", "Update", "New", "Electrical", "AllDisciplines", "NoId", "Connect" }, compare.AvailablePlugins.Select(p => p.PluginName));

            // Versions with a build number after the hotfix number compare by their first two parts.
            compare.SelectedProgramVersion = "2020.1.3";
            compare.CheckPlugins(true);
            Assert.Contains("New", compare.AvailablePlugins.Select(p => p.PluginName));
            Assert.DoesNotContain("HotfixTooNew", compare.AvailablePlugins.Select(p => p.PluginName));
            // Replaces the plugins list, so the next check reads only this pack, whose range is
            // given with build numbers.
            compare.Location.ListURLs["plugins"] = Write("builds.xml", PackList(Pack("EEEEEEEE-EEEE-EEEE-EEEE-EEEEEEEEEEEE", "Builds", min: "2020.1.2", max: "2020.1.4")));
            compare.CheckPlugins(true);
            Assert.Equal("Builds", compare.AvailablePlugins.Single().PluginName);
        }

        [Fact]
        public void FileUpdateReaderReadsTheProductsWithDecodedUrls()
        {
            // The URL is percent-encoded and padded with spaces; the reader is expected to trim
            // and decode it.
            string url = Write("files.xml", "<ProductArray><products><FileUpdate><Name>symbols.dwg</Name><Date>2026-01-02T00:00:00</Date><Size>12</Size>"
                + "<URL> http%3A%2F%2Fhost%2Fsymbols.dwg </URL><Disciplines><string>Piping</string></Disciplines>"
                + "<Programs><ProgramVersion><ProgramName>mcaca</ProgramName></ProgramVersion></Programs></FileUpdate></products></ProductArray>");

            FileUpdate update = FileUpdateReader.ReadFileUpdates(url).Single();
            Assert.Equal("http://host/symbols.dwg", update.URL);
            Assert.Equal(12, update.Size);
            Assert.Equal("mcaca", update.Programs.Single().ProgramName);
            // A list without products gives an empty result rather than an error.
            Assert.Empty(FileUpdateReader.ReadFileUpdates(Write("empty.xml", "<ProductArray/>")));
        }

        [Fact]
        public void FileItemReaderListsTheFolderWithItsUpdateInfo()
        {
            Write("a.dwg", "a");
            Write("b.txt", "b");
            Write("updateinfo.xml", "<UpdateInfo>"
                + "<Item><Name>A.dwg</Name><Date>2026-03-04T00:00:00</Date><UpdateMode>Always</UpdateMode></Item>"
                + "<Item><Name>protected.dwg</Name><Date>2026-03-05T00:00:00</Date><UpdateMode>No</UpdateMode></Item>"
                + "<Item><Name>gone.dwg</Name><Date>2026-03-06T00:00:00</Date><UpdateMode>Ask</UpdateMode></Item>"
                + "<Item><Name>nomode.dwg</Name><Date>2026-03-07T00:00:00</Date></Item></UpdateInfo>");

            var items = new FileItemReader { DataDirectory = Folder, Extension = ".dwg" }.ReadItems().OrderBy(i => i.Name).ToList();
            // b.txt and updateinfo.xml are not .dwg files. a.dwg gets the "A.dwg" entry, so names
            // match regardless of case. "protected.dwg" is listed from its entry alone, with no
            // file, while "gone.dwg" (Ask) and "nomode.dwg" (no mode) are not.
            Assert.Equal(new[] { "a.dwg", "protected.dwg" }, items.Select(i => i.Name));
            Assert.Equal("Always", items[0].UpdateMode);
            Assert.Equal(new DateTime(2026, 3, 4), items[0].Date);
            Assert.Equal("No", items[1].UpdateMode);

            Write("updateinfo.xml", "<UpdateInfo><Item><Name>a.dwg</Name><Date>not a date</Date></Item></UpdateInfo>");
            // A date that cannot be parsed makes the read fail, even with no extension filter.
            Assert.Throws<ApplicationException>(() => new FileItemReader { DataDirectory = Folder }.ReadItems());
            // So does a data folder that does not exist.
            Assert.Throws<ApplicationException>(() => new FileItemReader { DataDirectory = Path.Combine(Folder, "none") }.ReadItems());
        }

        [Fact]
        public void DownloaderChecksTheSizeAndKeepsAnExistingFile()
        {
            string url = Write("source.bin", "12345");
            string target = Path.Combine(Folder, "target");
            Directory.CreateDirectory(target);
            Downloader downloader = new Downloader();

            // FileSize 5 matches the five bytes of "12345".
            Assert.True(downloader.Download(new InstallPack { URL = url, FileName = "plugin.msi", FileSize = 5 }, target));
            // No size is given, and plugin.msi now exists, so the second copy is saved as "plugin
            // (2).msi" beside it; FilePath names the latest file.
            Assert.True(downloader.Download(new InstallPack { URL = url, FileName = "plugin.msi" }, target));
            Assert.Equal(new[] { "plugin (2).msi", "plugin.msi" }, Directory.GetFiles(target).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("12345", File.ReadAllText(downloader.FilePath));

            // A stated size of 4 against five bytes fails, and LastError mentions the size.
            Assert.False(downloader.Download(new InstallPack { URL = url, FileName = "plugin.msi", FileSize = 4 }, target, true));
            Assert.Contains("size", downloader.LastError);
            // An empty source fails as well.
            Assert.False(downloader.Download(new InstallPack { URL = Write("empty.bin", ""), FileName = "empty.msi" }, target));
            Assert.Contains("empty", downloader.LastError);
        }

        [Fact]
        public void McAcaReadsTheVersionFromTheRegistry()
        {
            const string key = @"SOFTWARE\Welvidor Oy\BelviLix";
            // Dispose cleared the key, so with no version value the result is an empty string.
            Assert.Equal(string.Empty, McAca.GetVersion());
            SetRegistryValue(key, "CurrentVersion", "2020 UR1");
            Assert.Equal("2010", McAca.GetVersion());
            SetRegistryValue(key, "CurrentVersion", "2019.2.1");
            Assert.Equal("1920", McAca.GetVersion());
            // Once CurrentVersionNumber exists it is used instead of CurrentVersion, and it comes
            // back upper-cased.
            SetRegistryValue(key, "CurrentVersionNumber", "2111a");
            Assert.Equal("2111A", McAca.GetVersion());
        }

        [Fact]
        public void UpdaterFindsANewerVersionOfThePluginAndNotTheInstalledOne()
        {
            // The host version number the packs' ranges are checked against in this test.
            SetRegistryValue(@"SOFTWARE\Welvidor Oy\BelviLix", "CurrentVersionNumber", "2010");
            // Pack(null, …) writes an empty Id, so the updater is expected to match packs by
            // plugin name; "Other plugin" has a higher version but another name.
            string sameVersion = Write("same.xml", PackList(Pack(null, "Test plugin", "1.0.0.0"), Pack(null, "Other plugin", "9.0")));
            string newerVersion = Write("newer.xml", PackList(Pack(null, "Test plugin", "1.1"), Pack(null, "Test plugin", "1.2.0.0"), Pack(null, "Test plugin", "2.0", min: "2020")));
            BelviLix.Plugins.Updater.Updater updater = new BelviLix.Plugins.Updater.Updater(Folder, "mcaca", "Test plugin", "Obrevel", true);

            WriteLocations(sameVersion);
            Assert.False(updater.IsUpdateAvailable());
            WriteLocations(newerVersion);
            Assert.True(updater.IsUpdateAvailable());
            Assert.Equal("1.2.0.0", updater.AvailableUpdate.Version);
            // "Nobody" is not a location in the list, so no update is found.
            Assert.False(new BelviLix.Plugins.Updater.Updater(Folder, "mcaca", "Test plugin", "Nobody", true).IsUpdateAvailable());
        }
    }
}
