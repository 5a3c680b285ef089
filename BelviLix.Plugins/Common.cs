/*
 * Shared plug-in types and helpers: enums for system types, platforms and airflow units, platform
 * settings, an airflow converter that scales through liters per second, a version formatter, room
 * selection enums, a registry string reader and a folder cleaner.
 */
using System;
using System.IO;
using System.Linq;
using BelviLix.Plugins.Common;
using Microsoft.Win32;

namespace BelviLix.Plugins.Common
{
    /// <summary>
    /// Paired names share a value, so SUPPLY_COOLING and CoolingSupply are the same member when
    /// compared or cast.
    /// </summary>
    public enum PluginSystemTypes
    {
        UNDEFINED = 0,
        SUPPLY_COOLING = 1, CoolingSupply = 1,
        SUPPLY_HEATING = 2, HeatingSupply = 2,
        RETURN_COOLING = 3, CoolingReturn = 3,
        RETURN_HEATING = 4, HeatingReturn = 4,
        VentilationSupply = 5,
        VentilationExtract = 6
    }

    public enum PluginPlatform
    {
        AutoCAD,
        Revit
    }

    public enum AirFlowUnit
    {
        LitersPerSecond,
        CubicMetersPerSecond,
        CubicMetersPerHour,
        CubicFeetPerMinute
    }

    public class PlatformSettings
    {
        public string PlatformId { get; set; }
        public int BelviLixVersion { get; set; }
        public AirFlowUnit? AirFlowUnit { get; set; }
        /// <summary>
        /// The comparison with the enum name ignores case, so "autocad" matches; a null PlatformId
        /// gives false.
        /// </summary>
        public bool IsAutoCad => string.Equals(PlatformId, nameof(PluginPlatform.AutoCAD), StringComparison.OrdinalIgnoreCase);
        public bool IsRevit => string.Equals(PlatformId, nameof(PluginPlatform.Revit), StringComparison.OrdinalIgnoreCase);
    }
}

namespace BelviLix.Plugins.Converters
{
    public static class UnitConverter
    {
        /// <summary>
        /// Multiplies by the target unit's amount per l/s, so 100 l/s is 360 m³/h.
        /// UnitToLitersPerSecond divides by the same factor, so 360 m³/h gives back 100 l/s.
        /// </summary>
        public static float LitersPerSecondToTargetUnit(float litersPerSecond, AirFlowUnit unit)
        {
            return litersPerSecond * UnitsPerLiterPerSecond(unit);
        }

        public static float UnitToLitersPerSecond(float value, AirFlowUnit unit)
        {
            return value / UnitsPerLiterPerSecond(unit);
        }

        /// <summary>
        /// LitersPerSecond falls to the default factor 1, as does any undefined value.
        /// </summary>
        private static float UnitsPerLiterPerSecond(AirFlowUnit unit)
        {
            switch (unit)
            {
                case AirFlowUnit.CubicMetersPerSecond:
                    return 0.001f;
                case AirFlowUnit.CubicMetersPerHour:
                    return 3.6f;
                case AirFlowUnit.CubicFeetPerMinute:
                    return 2.118880f;
                default:
                    return 1f;
            }
        }
    }
}

namespace BelviLix.Plugins.Extensions
{
    public static class VersionExtensions
    {
        // Joins the version numbers with the separator, leaving out the given count of trailing numbers.
        public static string ToStringType(this Version version, string separator, int omittedParts)
        {
            // Unset Build and Revision are -1 and are written as 0, so version 1.2 with separator
            // "." and one omitted part gives "1.2.0".
            int[] parts = { version.Major, version.Minor, version.Build, version.Revision };
            return string.Join(separator, parts.Take(parts.Length - omittedParts).Select(part => Math.Max(part, 0)));
        }
    }
}

namespace BelviLix.Plugins.Services
{
    public enum RoomSelectionType
    {
        SingleAndMulti,
        TagTypeSpace,
        TagTypePolygonalLine,
        TagTypeRectangle
    }

    public enum SupportedRoomShapes
    {
        RectangleOnly,
        AllShapes
    }
}

namespace CommonUtils
{
    public static class RegistryUtils
    {
        // Reads a value under a key path that may start with a hive name; without one the current user and then the local machine are searched.
        public static string ReadString(string keyPath, string valueName)
        {
            int separator = keyPath.IndexOf('\\');
            // The text before the first backslash is compared with the hive names.
            // HKEY_CURRENT_USER\Software\X reads Software\X from the current user only, while
            // Software\X searches both roots in order.
            string hive = separator < 0 ? keyPath : keyPath.Substring(0, separator);
            RegistryKey[] roots = { Registry.CurrentUser, Registry.LocalMachine };
            RegistryKey root = roots.FirstOrDefault(r => r.Name.Equals(hive, StringComparison.OrdinalIgnoreCase));
            if (root != null)
            {
                roots = new[] { root };
                keyPath = keyPath.Substring(separator + 1);
            }
            foreach (RegistryKey registryRoot in roots)
            {
                using (RegistryKey key = registryRoot.OpenSubKey(keyPath))
                {
                    // A missing key or a non-string value moves on to the next root; when nothing
                    // is found the result is null.
                    if (key?.GetValue(valueName) is string value)
                    {
                        return value;
                    }
                }
            }
            return null;
        }
    }
}

namespace BelviLix.Util
{
    public static class FileUtils
    {
        // Deletes the files and folders inside the folder; one that is in use is left in place.
        public static void DeleteFolderContents(string folder)
        {
            var directory = new DirectoryInfo(folder);
            foreach (FileSystemInfo entry in directory.EnumerateFileSystemInfos())
            {
                // Only IOException and UnauthorizedAccessException are swallowed, so other errors
                // still propagate; the folder itself is kept.
                try
                {
                    if (entry is DirectoryInfo subFolder)
                    {
                        subFolder.Delete(true);
                    }
                    else
                    {
                        entry.Delete();
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
