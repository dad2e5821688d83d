/*
 * Holds the application's settings as static fields, reads them at startup from three line-based
 * files in a relative Config folder, and writes them back on save. Load parses key=value lines
 * from config.ini into window geometry and browser options, passes serial numbers from fatwbfs.ini
 * to WbfsDriveInfo, and collects library folders that still exist. Save writes the same three
 * files from the current window and field values. Each file has its own try/catch, so a failure in
 * one shows a message box while the others are still processed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using WBFSe3.IO;

namespace WbfsSync.Core
{
    public static class Config
    {
        /// <summary>
        /// Relative path, so it resolves against the process's current directory; the trailing
        /// backslash lets file names be appended by plain concatenation.
        /// </summary>
        public const string Path = @"Config\";

        public const string ConfigFile = "config.ini";
        public const string FatWbfsFile = "fatwbfs.ini";
        public const string LibrariesFile = "libraries.ini";

        public static BrowserMode BrowserMode = BrowserMode.Tile;
        /// <summary>
        /// Six entries each; neither array is read or written by Load or Save, so changes to them
        /// are not persisted.
        /// </summary>
        public static int[] IconSizes = new int[] { 72, 16, 16, 48, 96, 256 };
        public static int[] ItemWidths = new int[] { 268, 0, 238, 84, 114, 278 };

        public static List<string> Libraries = new List<string>();

        public static string DefaultPcExt = ".iso";
        public static string DefaultFatWbfsExt = ".wbfs";

        /// <summary>
        /// Defaults are true, and Load only clears them when the stored value is exactly 0, so any
        /// other number leaves them on.
        /// </summary>
        public static bool DisableFolderIconLoading = true;
        public static bool DisableFileIconLoading = true;
        public static CoverMode CoverMode = CoverMode.DiscCustom;

        public static void Load()
        {
            //load window and values
            try
            {
                // A missing file is not an error: the field defaults above stay in effect.
                if (File.Exists(Path + ConfigFile))
                {
                    string[] Lines = File.ReadAllLines(Path + ConfigFile);
                    foreach (string s in Lines)
                    {
                        // Each substring offset equals its prefix length, e.g. "WindowPosX=" is 11
                        // characters, so "WindowPosX=120" yields "120". Lines with no matching
                        // prefix are ignored. A non-numeric value throws, which ends processing of
                        // the remaining config.ini lines but keeps values already applied.
                        if (s.StartsWith("WindowPosX="))
                        {
                            int x = int.Parse(s.Substring(11));
                            Application.Current.Windows[0].Left = x;
                        }
                        else if (s.StartsWith("WindowPosY="))
                        {
                            int y = int.Parse(s.Substring(11));
                            Application.Current.Windows[0].Top = y;
                        }
                        else if (s.StartsWith("WindowWidth="))
                        {
                            int width = int.Parse(s.Substring(12));
                            // The sign carries the maximized state written by Save:
                            // "WindowWidth=-1024" maximizes the window and sets Width to 1024. A
                            // value of 0 also falls into the maximized branch.
                            if (width > 0)
                            {
                                Application.Current.Windows[0].WindowState = WindowState.Normal;
                                Application.Current.Windows[0].Width = width;
                            }
                            else
                            {
                                Application.Current.Windows[0].WindowState = WindowState.Maximized;
                                Application.Current.Windows[0].Width = -width;
                            }
                        }
                        else if (s.StartsWith("WindowHeight="))
                        {
                            int height = int.Parse(s.Substring(13));
                            if (height > 0)
                            {
                                Application.Current.Windows[0].WindowState = WindowState.Normal;
                                Application.Current.Windows[0].Height = height;
                            }
                            else
                            {
                                Application.Current.Windows[0].WindowState = WindowState.Maximized;
                                Application.Current.Windows[0].Height = -height;
                            }
                        }
                        else if (s.StartsWith("BrowserMode="))
                        {
                            // The integer is cast without checking that it names a defined member,
                            // so any number is accepted.
                            BrowserMode = (BrowserMode)int.Parse(s.Substring(12));
                        }
                        else if (s.StartsWith("DefaultPcExt="))
                        {
                            // Everything after the '=' is taken verbatim, with no trimming or
                            // validation.
                            DefaultPcExt = s.Substring(13);
                        }
                        else if (s.StartsWith("DefaultFatWbfsExt="))
                        {
                            DefaultFatWbfsExt = s.Substring(18);
                        }
                        else if (s.StartsWith("DisableFolderIconLoading="))
                        {
                            int x = int.Parse(s.Substring(25));
                            if (x == 0) DisableFolderIconLoading = false;
                        }
                        else if (s.StartsWith("DisableFileIconLoading="))
                        {
                            int x = int.Parse(s.Substring(23));
                            if (x == 0) DisableFileIconLoading = false;
                        }
                        else if (s.StartsWith("CoverMode="))
                        {
                            // Like BrowserMode, any integer is cast into CoverMode unchecked.
                            int x = int.Parse(s.Substring(10));
                            CoverMode = (CoverMode)x;
                        }
                    }
                }
            }
            catch
            {
                // Values parsed before the failing line remain set.
                MessageBox.Show("Failed to load the configuration file", "WbfsSync", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            //load fat-wbfs file
            try
            {
                if (File.Exists(Path + FatWbfsFile))
                {
                    string[] Lines = File.ReadAllLines(Path + FatWbfsFile);
                    foreach (string s in Lines)
                    {
                        uint SN;
                        // Lines that are not a valid unsigned number are skipped silently instead
                        // of aborting the file.
                        if (uint.TryParse(s, out SN))
                        {
                            WbfsDriveInfo.AddFatWbfsSN(SN);
                        }
                    }
                }
            }
            catch
            {
                MessageBox.Show("Failed to load the fatwbfs file", "WbfsSync", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            //load libraries file
            try
            {
                if (File.Exists(Path + LibrariesFile))
                {
                    string[] Lines = File.ReadAllLines(Path + LibrariesFile);
                    foreach (string s in Lines)
                    {
                        string _s = s;
                        // Entries are normalized to end with a backslash so file names can be
                        // concatenated onto them. Folders that no longer exist are dropped, and
                        // because Save writes Libraries back, they disappear from the file after
                        // the next save. Libraries is appended to, not cleared, and duplicates are
                        // not checked.
                        if (!_s.EndsWith(@"\")) _s += @"\";
                        if (Directory.Exists(_s))
                            Libraries.Add(_s);
                    }
                }
            }
            catch
            {
                MessageBox.Show("Failed to load the libraries file", "WbfsSync", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        public static void Save()
        {
            //save window and values
            try
            {
                // The directory check is repeated in each section because each try block runs
                // independently of the others.
                if (!Directory.Exists(Path))
                {
                    Directory.CreateDirectory(Path);
                }

                // Positions and sizes are truncated to int. When maximized, width and height are
                // written negated so that Load can restore the state.
                File.WriteAllLines(Path + ConfigFile, new string[]
                {
                    "WindowPosX=" + (int)Application.Current.Windows[0].Left,
                    "WindowPosY=" + (int)Application.Current.Windows[0].Top,
                    "WindowWidth=" + (Application.Current.Windows[0].WindowState == WindowState.Maximized ? -(int)Application.Current.Windows[0].Width : (int)Application.Current.Windows[0].Width),
                    "WindowHeight=" + (Application.Current.Windows[0].WindowState == WindowState.Maximized ? -(int)Application.Current.Windows[0].Height : (int)Application.Current.Windows[0].Height),
                    "BrowserMode=" + (int)BrowserMode,
                    "DefaultPcExt=" + DefaultPcExt,
                    "DefaultFatWbfsExt=" + DefaultFatWbfsExt,
                    "DisableFolderIconLoading=" + (DisableFolderIconLoading ? 1 : 0),
                    "DisableFileIconLoading=" + (DisableFileIconLoading? 1 : 0),
                    "CoverMode=" + (int)CoverMode
                });
            }
            catch
            {
                MessageBox.Show("Failed to save the configuration file", "WbfsSync", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            //save fat-wbfs file
            try
            {
                if (!Directory.Exists(Path))
                {
                    Directory.CreateDirectory(Path);
                }

                // One decimal serial per line, the format Load reads back with uint.TryParse.
                uint[] sns = WbfsDriveInfo.GetFatWbfsSNs();
                IEnumerable<string> e = sns.Select(s => s.ToString());
                File.WriteAllLines(Path + FatWbfsFile, e.ToArray());
            }
            catch
            {
                MessageBox.Show("Failed to save the fatwbfs file", "WbfsSync", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            //save libraries file
            try
            {
                if (!Directory.Exists(Path))
                {
                    Directory.CreateDirectory(Path);
                }

                // Overwrites the whole file; entries already end with a backslash from Load's
                // normalization.
                File.WriteAllLines(Path + LibrariesFile, Config.Libraries.ToArray());
            }
            catch
            {
                MessageBox.Show("Failed to save the libraries file", "WbfsSync", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
