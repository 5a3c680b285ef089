/*
 * Reads the installed program version from the registry and returns it as a short numeric string,
 * or an empty string when the key or the usable values are absent.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BelviLix.PluginManager.PluginManagerLib
{
    public static class McAca
    {
        /// <summary>
        /// An existing CurrentVersionNumber is returned as stored, upper-cased. Otherwise
        /// CurrentVersion is turned into the last two year digits plus the update number, padded
        /// with zeros to four characters.
        /// </summary>
        public static string GetVersion()
        {
            string yearAndUr = string.Empty;

            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Welvidor Oy\BelviLix");

            if (regKey != null)
            {
                string version= regKey.GetValue("CurrentVersionNumber")?.ToString().ToUpper();

                if(string.IsNullOrEmpty(version))
                {
                    version = regKey.GetValue("CurrentVersion")?.ToString().ToUpper();
                    if (!string.IsNullOrEmpty(version))
                    {
                        int year = 0;
                        // A CurrentVersion shorter than four characters makes Substring throw, and
                        // a non-numeric start leaves the result empty.
                        if (int.TryParse(version.Substring(0, 4), out year))
                        {
                            int major = 0;
                            int minor = 0;

                            // "2023 UR2" takes the first digits after "UR", giving "23" plus "2",
                            // padded to "2320".
                            if (version.Contains("UR"))
                            {
                                int start = version.IndexOf("UR") + 2;
                                var hotfix_match = Regex.Match(version.Substring(start), "[0-9]+");
                                major = hotfix_match != null && hotfix_match.Success && hotfix_match.Groups.Count > 0 || !String.IsNullOrEmpty(hotfix_match.Value) ? int.Parse(hotfix_match.Value) : 0;
                            }
                            else if (version.Contains("."))
                            {
                                // "2023.1.5" splits into 2023, 1 and 5 and yields "2310"; only the
                                // second part enters the result.
                                var version_numbers = Regex.Match(version, @"[0-9]*(\.[0-9]+)*").Value.Split('.');
                                if (version_numbers.Length >= 2)
                                {
                                    int.TryParse(version_numbers[1], out major);
                                }
                                if (version_numbers.Length >= 3)
                                {
                                    int.TryParse(version_numbers[2], out minor);
                                }
                            }
                            // Without "UR" or a dot the update number stays 0, so "2023" gives
                            // "2300". A two-digit update such as 12 gives "2312" with no padding.
                            yearAndUr = year.ToString();
                            if (yearAndUr.Length > 2)
                            {
                                yearAndUr = yearAndUr.Substring(yearAndUr.Length - 2);
                            }
                            yearAndUr += major.ToString();
                            yearAndUr = yearAndUr.PadRight(4, '0');
                        }
                    }
                }
                else
                {
                    yearAndUr = version;
                }
                regKey.Close();
            }
            return yearAndUr;
        }
    }
}
