/*
 * Builds a release from the project tree. The makerelease command collects core module paths from
 * modules.txt, language .inf files and skin directories into shared static lists, then shows
 * FormUpdateCreator so the user can untick entries and edit the changelog. CreateRelease then
 * copies the chosen files into versioned update and release folders and writes an UPDATE.inf
 * manifest that describes them. The lists are reset at the start of each command and pruned after
 * the dialog closes, so CreateRelease depends on that pruning having been done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Reflection;
namespace DevConsole
{
    static class UpdateCreator
    {
        /// <summary>
        /// Holds absolute paths in the same order as the items of the matching checked list, so
        /// their indices line up when unticked entries are removed.
        /// </summary>
        internal static List<string> CoreFiles = new List<string>();
        internal static List<string> LanguageFiles = new List<string>();
        internal static List<string> SkinFiles = new List<string>();
        internal static string[] Changelog = new string[0];
        internal static string Version = "";
        /// <summary>
        /// Relative to the working directory, three folders up; every project-side path below is
        /// built by prefixing it.
        /// </summary>
        private const string ProjectPath = @"..\..\..\";
        private const string ReleasePath = @"Releases\";
        private const string UpdatePath = @"UPDATE\";
        private const string LanguagePath = @"Language\";
        private const string SkinPath = @"Skin\";
        private const string DefaultSkin = "AeroSeven";
        private const string ChangelogFile = "changelog.txt";
        private const string LicenseFile = "license.txt";
        private const string UpdateInfFile = "UPDATE.inf";

        public static void UpdateCommand(string[] args)
        {
            // Expects exactly the command word and one version, such as makerelease 2.1; anything
            // else prints the usage line and returns.
            if (args.Length != 2)
            {
                Console.WriteLine("makerelease VERSION");
                return;
            }
            CoreFiles.Clear();
            LanguageFiles.Clear();
            SkinFiles.Clear();
            Changelog = new string[0];
            Version = "";


            //Load core module names
            if (File.Exists("modules.txt"))
            {

                string[] files = File.ReadAllLines("modules.txt");
                foreach (string item in files)
                {
                    // Blank lines are skipped; every other line is a path relative to ProjectPath
                    // and is made absolute with GetFullPath.
                    if (item.Length != 0)
                    {
                        CoreFiles.Add(Path.GetFullPath(ProjectPath + item));
                    }
                }
            }
            //Load language names
            string[] filesname = Directory.GetFiles(ProjectPath + LanguagePath, "*.inf");
            LanguageFiles.AddRange(filesname);

            //Load skin names
            string[] skinname = Directory.GetDirectories(ProjectPath + SkinPath);
            foreach (string item in skinname)
            {
                string itemname = Path.GetFileName(item);
                // Skin directories whose name starts with an underscore are left out of the
                // release.
                if (itemname.StartsWith("_"))
                {
                    continue;
                }
                SkinFiles.Add(item);
            }

            //Load current changelog
            if (File.Exists(ProjectPath + ChangelogFile))
            {
                Changelog = File.ReadAllLines(ProjectPath + ChangelogFile,Encoding.Default);
            }


            Console.WriteLine("Loading GUI...");
            FormUpdateCreator form = new FormUpdateCreator();
            form.textBox_version.Text = args[1];
            form.richTextBox_changelog.Lines = Changelog;
            foreach (string item in UpdateCreator.CoreFiles)
            {
                form.checkedListBox_corefiles.Items.Add(Path.GetFileNameWithoutExtension(item), true);

            }
            foreach (string item in UpdateCreator.LanguageFiles)
            {
                form.checkedListBox_languagefiles.Items.Add(Path.GetFileNameWithoutExtension(item), true);

            }
            foreach (string item in UpdateCreator.SkinFiles)
            {
                form.checkedListBox_skinfiles.Items.Add(Path.GetFileNameWithoutExtension(item), true);
            }

            if (form.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                #region Load settings
                UpdateCreator.Changelog = form.richTextBox_changelog.Lines;
                UpdateCreator.Version = form.textBox_version.Text;
                // Walks from the last index down so RemoveAt does not shift items not yet visited.
                // With items A, B, C and only B unticked, index 1 is removed and A, C remain.
                for (int i = form.checkedListBox_corefiles.Items.Count - 1; i >= 0; i--)
                {
                    if (form.checkedListBox_corefiles.GetItemChecked(i) == false)
                    {
                        CoreFiles.RemoveAt(i);
                    }
                }
                for (int i = form.checkedListBox_languagefiles.Items.Count - 1; i >= 0; i--)
                {
                    if (form.checkedListBox_languagefiles.GetItemChecked(i) == false)
                    {
                        LanguageFiles.RemoveAt(i);
                    }
                }
                for (int i = form.checkedListBox_skinfiles.Items.Count - 1; i >= 0; i--)
                {
                    if (form.checkedListBox_skinfiles.GetItemChecked(i) == false)
                    {
                        SkinFiles.RemoveAt(i);
                    }
                }
                #endregion
                // Cancelling the dialog writes nothing; Done is printed either way.
                CreateRelease();
            }
            Console.WriteLine("Done\n");
        }

        private static void CreateRelease()
        {


            // The manifest is opened first with FileMode.Create, which replaces any earlier
            // UPDATE.inf, and it stays open until every entry is written; FileShare.Read lets
            // others read it meanwhile.
            Stream stream = File.Open(ProjectPath + UpdatePath + UpdateInfFile, FileMode.Create, FileAccess.Write, FileShare.Read);
            StreamWriter sr = new StreamWriter(stream, Encoding.Default);
            sr.WriteLine("VERSION:{0}", Version);

            //Do UPDATE
            string updatepatheffective = ProjectPath + UpdatePath + Version + @"\";
            // This form of the path, relative to the project root, is what the manifest records;
            // the effective path above is where the files are actually copied.
            string updatepath = UpdatePath + Version + @"\";
            Directory.CreateDirectory(updatepatheffective);

            //Do Release
            string releasepatheffective = ProjectPath + ReleasePath + Version + @"\";
            Directory.CreateDirectory(releasepatheffective);
            Directory.CreateDirectory(releasepatheffective + LanguagePath);
            Directory.CreateDirectory(releasepatheffective + SkinPath);


            //Process Core Modules
            foreach (string item in CoreFiles)
            {
                #region Core Module
                string assemblyver = "";
                string checksum = "";
                long filesize = 0;

                #region Get info
                FileInfo inf = new FileInfo(item);
                filesize = inf.Length;
                inf=null;
                // The version is read from the assembly's own metadata, so every core file must be
                // loadable as a .NET assembly.
                Assembly assembly = Assembly.LoadFile(item);
                assemblyver = assembly.GetName().Version.ToString();
                assembly = null;
                FileStream filestream = File.OpenRead(item);
                MD5 md5 = MD5.Create();
                byte[] md5hash = md5.ComputeHash(filestream);
                // Each hash byte becomes two uppercase hex digits, which gives a 32-character
                // checksum for the 16-byte MD5.
                for (int i = 0; i < md5hash.Length; i++)
                {
                    checksum += md5hash[i].ToString("X2");
                }
                md5 = null;
                filestream.Close();
                filestream=null;
                md5hash = null;
                #endregion

                // Core files go to both the update folder and the release root, overwriting copies
                // left by an earlier run of the same version.
                File.Copy(item, updatepatheffective + Path.GetFileName(item), true);
                File.Copy(item, releasepatheffective + Path.GetFileName(item), true);

                #region Write inf
                // For version 2.1 and a 1024-byte Core.dll, this writes
                // COREFILE:UPDATE\2.1\Core.dll|1024| followed by the assembly version and the
                // checksum.
                sr.WriteLine("COREFILE:{0}{1}|{2}|{3}|{4}", updatepath, Path.GetFileName(item), filesize, assemblyver, checksum);
                #endregion
                #endregion
            }


            //Process Languages
            foreach (string item in LanguageFiles)
            {
                #region Language module
                long filesize = 0;
                FileInfo info = new FileInfo(item);
                filesize = info.Length;
                info = null;
                // Language files are listed with their size and copied only to the release
                // Language folder, not to the update folder.
                sr.WriteLine("LANGUAGE:{0}{1}|{2}", LanguagePath, Path.GetFileName(item), filesize);

                File.Copy(item, releasepatheffective + LanguagePath + Path.GetFileName(item), true);
                #endregion
            }


            //Process Skins
            foreach (string item in SkinFiles)
            {
                // Only files directly inside the skin folder are taken; its subfolders are not
                // copied.
                string[] filesinskin = Directory.GetFiles(item);
                // The SKIN line carries the file count, and exactly that many lines starting with
                // a colon follow it, one per file, each giving the name and size.
                sr.WriteLine("SKIN:{0}{1}|{2}", SkinPath, Path.GetFileNameWithoutExtension(item), filesinskin.Length);
                DirectoryInfo direffectiveskin = Directory.CreateDirectory(releasepatheffective + SkinPath + Path.GetFileNameWithoutExtension(item));
                foreach (string skinfile in filesinskin)
                {
                    long filesize = 0;
                    FileInfo info = new FileInfo(skinfile);
                    filesize = info.Length;
                    info = null;
                    sr.WriteLine(":{0}|{1}", Path.GetFileName(skinfile), filesize);
                    File.Copy(skinfile, direffectiveskin.FullName + @"\" + Path.GetFileName(skinfile), true);
                }
            }

            // The edited changelog replaces the project copy before that copy goes into the
            // release; license.txt must exist in the project root for the next copy to succeed.
            File.WriteAllLines(ProjectPath + ChangelogFile, Changelog, Encoding.Default);
            File.Copy(ProjectPath + ChangelogFile, releasepatheffective + ChangelogFile, true);
            File.Copy(ProjectPath + LicenseFile, releasepatheffective + LicenseFile, true);
            // Closing the writer flushes the buffered manifest to disk.
            sr.Close();
            sr = null;
            stream = null;
        }
    }
}
