using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using DeviceManager;
using WBFSSync.Languages;

namespace WBFSSync
{
    /// <summary>
    /// Manages all types of covers on program side.
    /// </summary>
    static class Covers
    {
        /// <summary>
        /// These subfolder paths are relative to the working directory, like CoversDir and
        /// ThumbsDir.
        /// </summary>
        public const string CoversDir2D = "Covers\\2D\\";
        public const string ThumbsDir2D = "Covers\\Thumbs\\2D\\";
        public const string CoversDir3D = "Covers\\3D\\";
        public const string ThumbsDir3D = "Covers\\Thumbs\\3D\\";

        public const string DownloadHost = "http://wiitdb.com/";

        public static string CoversDir = "Covers\\";

        public static string ThumbsDir = "Covers\\Thumbs\\";

        public static FileSystemWatcher Watcher = null;

        public static List<string> AvaliableCovers = new List<string>();

        public static List<LoadedCover> LoadedCovers = new List<LoadedCover>();

        public static List<LoadedCover> FullSizeImages = new List<LoadedCover>();

        public static List<string> CoversToDownload = new List<string>();

        public static List<string> FailedDownloads = new List<string>();

        /// <summary>
        /// Thumbnail size in pixels that every generated preview is resized to.
        /// </summary>
        public const int CoverWidth = 51;
        public const int CoverHeight = 72;

        /// <summary>
        /// Full-size dimensions for covers, kept near the 51x72 thumbnail aspect ratio.
        /// </summary>
        public const int DefaultWidth = 160;
        public const int DefaultHeight = 225;

        public static bool Download3DCovers = false;

        public static bool Download3DCoversCfg = false;

        /// <summary>
        /// Use this event to listen to changes in thumbs collection instead of use it directly.
        /// </summary>
        public static event EventHandler CoverListChanged;

        /// <summary>
        /// Flag shared with the download operation; this file never reads or writes it.
        /// </summary>
        public static bool CoverDownloadActive = false;

        /// <summary>
        /// User CurrentUICulture to return current region.
        /// </summary>
        public static string UserRegion
        {
            get
            {
                // Two-letter language code of the UI culture, such as "en" or "de". DownloadCover
                // uses it as the artwork region when the game code has no known region letter.
                return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            }
        }

        public static bool AutoDownloadCovers = true;

        /// <summary>
        /// Created FileSystem watcher to monitor covers dir.
        /// </summary>
        public static void Initialize()
        {
            if (!Directory.Exists(CoversDir))
            {
                Directory.CreateDirectory(CoversDir);
            }
            if (!Directory.Exists(ThumbsDir))
            {
                Directory.CreateDirectory(ThumbsDir);
            }
            // The watcher is given an absolute path. e.Name in its events is still the bare file
            // name, so ThumbsDir + e.Name and CoversDir + e.Name point at the matching pair of
            // files.
            string full_path = Path.GetFullPath(CoversDir);

            Watcher = new FileSystemWatcher(full_path, "*.png");
            Watcher.Changed += new FileSystemEventHandler(Watcher_Changed);
            Watcher.Created += new FileSystemEventHandler(Watcher_Changed);
            Watcher.Deleted += new FileSystemEventHandler(Watcher_Changed);
            Watcher.Renamed += new RenamedEventHandler(Watcher_Renamed);
            // Only file-name changes are watched, so the handlers mostly see creates, deletes and
            // renames rather than content writes.
            Watcher.NotifyFilter = NotifyFilters.FileName;
            Watcher.IncludeSubdirectories = false;
            Watcher.EnableRaisingEvents = true;

            // generating missing thumbnail images . . .
            string[] covers_files = Directory.GetFiles(CoversDir, "*.png");
            string[] thumbs_files = Directory.GetFiles(ThumbsDir, "*.png");
            for (int i = 0; i < covers_files.Length; ++i)
            {
                // This is the thumbnail path, not a code. It matches GetFiles output only because
                // both are built from the same relative ThumbsDir prefix, and Contains compares
                // case-sensitively.
                string code = ThumbsDir + Path.GetFileName(covers_files[i]);
                if (!thumbs_files.Contains(code))
                {
                    ResizeImage.ResizeFile(covers_files[i], code, CoverWidth, CoverHeight);
                }
                // AvaliableCovers holds thumbnail paths, not codes. Lookups strip the folder and
                // extension to compare codes.
                AvaliableCovers.Add(code);
            }
        }

        /// <summary>
        /// Deals with image file renaming.
        /// </summary>
        static void Watcher_Renamed(object sender, RenamedEventArgs e)
        {
            // Files the program itself has open through IOManager are skipped, so its own
            // downloads and deletes don't trigger thumbnail regeneration here.
            if (IOManager.ContainsHandle(e.FullPath))
            {
                return;
            }
            // The loaded cache is keyed by code without extension, so the old name is looked up.
            // Its image is released before the move, because Image.FromFile keeps its file locked
            // until disposal.
            int index = CoverLoaded(Path.GetFileNameWithoutExtension(e.OldName));
            if (index >= 0)
            {
                LoadedCovers[index].Image.Dispose();
            }
            // rename small preview too!
            if (File.Exists(ThumbsDir + e.OldName))
            {
                File.Move(ThumbsDir + e.OldName, ThumbsDir + e.Name);
            }
            else
            {
                ResizeImage.ResizeFile(CoversDir + e.Name, ThumbsDir + e.Name, Covers.CoverWidth, Covers.CoverHeight);
            }
            // The entry is rebound to the new code.
            if (index >= 0)
            {
                LoadedCover lc = LoadedCovers[index];
                lc.Image = Image.FromFile(Covers.ThumbsDir + e.Name);
                lc.Code = Path.GetFileNameWithoutExtension(e.Name);
                LoadedCovers[index] = lc;
            }
            // The list stores thumbnail paths, so the entry is found with the old path and
            // replaced in place.
            int index2 = AvaliableCovers.IndexOf(Covers.ThumbsDir + e.OldName);
            if (index2 >= 0)
            {
                AvaliableCovers[index2] = Covers.ThumbsDir + e.Name;
            }
            OnCoverListChanged();
        }

        /// <summary>
        /// Deals with image files events.
        /// </summary>
        static void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            if (IOManager.ContainsHandle(e.FullPath))
            {
                return;
            }
            string file = ThumbsDir + e.Name;
            string image = CoversDir + e.Name;
            int index = 0;
            switch (e.ChangeType)
            {
                case WatcherChangeTypes.Changed:
                    // update small preview too!
                    if (File.Exists(file))
                    {
                        // The stale thumbnail is removed first so the resize writes a fresh one
                        // from the changed cover.
                        IOManager.Delete(file);
                    }
                    ResizeImage.ResizeFile(image, file, CoverWidth, CoverHeight);
                    // change loaded cover
                    index = CoverLoaded(Path.GetFileNameWithoutExtension(e.Name));
                    if(index >= 0){
                        LoadedCover lc = LoadedCovers[index];
                        lc.Image.Dispose();
                        lc.Image = Image.FromFile(file);
                        LoadedCovers[index] = lc;
                    }
                    break;
                case WatcherChangeTypes.Deleted:
                    // On delete, the cached image is disposed and every trace of the cover is
                    // dropped: cache entry, available entry and thumbnail file.
                    index = CoverLoaded(Path.GetFileNameWithoutExtension(e.Name));
                    if(index >= 0){
                        LoadedCovers[index].Image.Dispose();
                        LoadedCovers.RemoveAt(index);
                    }
                    index = AvaliableCovers.IndexOf(file);
                    if (index >= 0)
                    {
                        AvaliableCovers.RemoveAt(index);
                    }
                    if (File.Exists(file))
                    {
                        IOManager.Delete(file);
                    }
                    break;
                // Creations are not handled here. DownloadCover adds its own thumbnails to
                // AvaliableCovers.
                case WatcherChangeTypes.Created:
                default:
                    break;
            }
            OnCoverListChanged();
        }

        /// <summary>
        /// Raise event (if has subscribers)
        /// </summary>
        public static void OnCoverListChanged()
        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call can't cause a null invocation.
            EventHandler handler = CoverListChanged;
            if (handler != null)
            {
                // Sender and arguments are always null, so subscribers must re-read the lists
                // themselves.
                handler(null, null);
            }
        }

        /// <summary>
        /// Checks if cover with given code is already loaded into memory.
        /// </summary>
        /// <param name="code">Game code.</param>
        /// <returns>Index in loaded covers bank. -1 if not loaded.</returns>
        public static int CoverLoaded(string code)
        {
            for (int i = 0; i < LoadedCovers.Count; ++i)
            {
                // Codes are compared case-insensitively, so "abce01" and "ABCE01" hit the same
                // entry.
                if (String.Compare(LoadedCovers[i].Code, code, true) == 0)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Checks if cover with given code is already loaded into memory.
        /// </summary>
        /// <param name="code">Game code.</param>
        /// <returns>Index in loaded covers bank. -1 if not loaded.</returns>
        public static int FullSizeCoverLoaded(string code)
        {
            for (int i = 0; i < FullSizeImages.Count; ++i)
            {
                if (String.Compare(FullSizeImages[i].Code, code, true) == 0)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Gets cover image from memory. If not loaded do tryload if tryload is true.
        /// </summary>
        /// <param name="code">Game code.</param>
        /// <returns>Coveer image (or Skin.cover_nocover image if not available)</returns>
        public static Image GetCover(string code, bool tryload)
        {
            // The returned Image is owned by the cache. Callers must not dispose it, or later
            // lookups return a disposed image.
            foreach (LoadedCover lc in LoadedCovers)
            {
                if (String.Compare(lc.Code, code, true) == 0)
                {
                    return lc.Image;
                }
            }
            // check if cover is available in the covers folder
            if (tryload)
            {
                // Loading here lets thumbnails be read lazily, on first request only.
                int index = LoadCover(code);
                if (index >= 0)
                {
                    return LoadedCovers[index].Image;
                }
            }
            // The shared placeholder is returned, never null, both when the cover is absent and
            // when tryload is false.
            return Skin.cover_nocover;
        }

        /// <summary>
        /// Loads cover image and add it into loaded covers memory bank.
        /// </summary>
        /// <param name="code">Game code.</param>
        /// <returns>Index in loaded covers bank. -1 if not found.</returns>
        private static int LoadCover(string code)
        {
            foreach(string s in AvaliableCovers){
                // On a load failure the error is logged and scanning continues, so a later path
                // with the same code can still succeed.
                if (String.Compare(Path.GetFileNameWithoutExtension(s), code, true) == 0)
                {
                    try
                    {
                        LoadedCover lc = new LoadedCover(code, Image.FromFile(s));
                        LoadedCovers.Add(lc);
                        // The new entry was just appended, so its index is Count - 1.
                        return (LoadedCovers.Count - 1);
                    }
                    catch (Exception e)
                    {
                        Log.LogException(e);
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Deletes a cover image and set the no cover image in place.
        /// </summary>
        /// <param name="code">Game code</param>
        public static void DeleteCover(string code)
        {
            string small_image = ThumbsDir + code + ".png";
            string big_image = CoversDir + code + ".png";

            // Both cached images are disposed before the files are deleted, since Image.FromFile
            // holds the files locked.
            int index = CoverLoaded(code);
            if (index >= 0)
            {
                LoadedCovers[index].Image.Dispose();
                LoadedCovers.RemoveAt(index);
            }

            index = FullSizeCoverLoaded(code);
            if (index >= 0)
            {
                FullSizeImages[index].Image.Dispose();
                FullSizeImages.RemoveAt(index);
            }

            index = AvaliableCovers.IndexOf(small_image);

            if (index >= 0)
            {
                AvaliableCovers.RemoveAt(index);
            }

            if (File.Exists(small_image))
            {
                IOManager.Delete(small_image);
            }

            if (File.Exists(big_image))
            {
                IOManager.Delete(big_image);
            }
        }

        /// <summary>
        /// Deletes a group of covers. Calls "DeleteCover" for each code.
        /// </summary>
        /// <param name="codes">Game codes.</param>
        public static void DeleteCovers(string[] codes)
        {
            foreach (string s in codes)
            {
                DeleteCover(s);
            }
        }

        /// <summary>
        /// Checks if a cover is available in covers folder.
        /// </summary>
        /// <param name="code">Game code.</param>
        /// <returns>True if available, false if not.</returns>
        private static bool HasCover(string code)
        {
            foreach (string s in AvaliableCovers)
            {
                if (String.Compare(Path.GetFileNameWithoutExtension(s), code, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Loads all full-size covers from covers avaliable in /covers folder.
        /// </summary>
        public static void LoadFullSizeCovers()
        {
            // A reload replaces the whole full-size set instead of adding duplicates.
            if (FullSizeImages.Count > 0)
            {
                DisposeFullSizeCovers();
            }
            string[] files = Directory.GetFiles(CoversDir, "*.png");
            for (int i = 0; i < files.Length; ++i)
            {
                try
                {
                    LoadedCover lc = new LoadedCover(
                        Path.GetFileNameWithoutExtension(files[i]),
                        Image.FromFile(files[i])
                    );
                    FullSizeImages.Add(lc);
                }
                catch (OutOfMemoryException)
                {
                    // delete curropt image
                    // this lines occurs for currupt images
                    // that could not loaded because they are
                    // not valid (even they are files that ends with .png)
                    Log.LogLine(Language.message_corrupted_cover, LogMessageType.Error, Path.GetFileNameWithoutExtension(files[i]));
                    // DeleteCover also drops the thumbnail and its list entry, and the loop
                    // carries on with the next file.
                    DeleteCover(Path.GetFileNameWithoutExtension(files[i]));
                    continue;
                }
            }
        }

        /// <summary>
        /// Disposes all full-size covers from memory bank. Improve memory performance.
        /// </summary>
        public static void DisposeFullSizeCovers()
        {
            // Each image is disposed before its entry is removed, so no GDI+ handle is left in an
            // orphaned entry.
            while (FullSizeImages.Count > 0)
            {
                FullSizeImages[0].Image.Dispose();
                FullSizeImages.RemoveAt(0);
            }
        }

        /// <summary>
        /// Disposes all covers from front thumbs memory bank. Improve memory performance.
        /// </summary>
        public static void DisposeCovers()
        {
            while (LoadedCovers.Count > 0)
            {
                LoadedCovers[0].Image.Dispose();
                LoadedCovers.RemoveAt(0);
            }
        }

        /// <summary>
        /// Gets a full-size cover from memory bank.
        /// </summary>
        /// <param name="code">Game code.</param>
        /// <returns>Full size cover.</returns>
        public static Image GetFullSizeCover(string code)
        {
            foreach (LoadedCover lc in FullSizeImages)
            {
                if (String.Compare(lc.Code, code, true) == 0)
                {
                    return lc.Image;
                }
            }
            return Skin.cover_nocover_big;
        }

        /// <summary>
        /// Synchronize a cover, download it if neccessary, register failures too.
        /// </summary>
        /// <param name="code">Game code</param>
        /// <param name="force">Force download when no imediate.</param>
        public static void SynchronizeCover(string code, bool force)
        {
            if (!AutoDownloadCovers && !force)
            {
                return;
            }
            // Codes are upper-cased so that the queue and failure list, which use case-sensitive
            // Contains, never hold the same code twice.
            code = code.ToUpper();
            // code colection exists, but hasn't been downloaded yet
            if (!CoversToDownload.Contains(code) && !FailedDownloads.Contains(code))
            {
                // cover not found in /covers folder, download it
                if (!HasCover(code))
                {
                    CoversToDownload.Add(code);
                    OperationManager.DownloadCovers();
                }
            }
        }

        /// <summary>
        /// Synchronize all covers in libraries and wbfs, download missing covers.
        /// </summary>
        /// <returns>Number of covers downloaded.</returns>
        public static int SynchronizeCovers()
        {
            int count_cov_from_library = 0, count_cov_from_wbfs = 0;
            count_cov_from_library = SynchronizeFromLibraries(false);
            count_cov_from_wbfs = SynchronizeFromDevices(false);
            if ((count_cov_from_library + count_cov_from_wbfs) > 0)
            {
                if (AutoDownloadCovers)
                    OperationManager.DownloadCovers();
            }
            return count_cov_from_library + count_cov_from_wbfs;
        }

        /// <summary>
        /// Adds all missing covers codes from all libraries covers to download porperty.
        /// </summary>
        /// <returns>Number of covers setted to download</returns>
        public static int SynchronizeFromLibraries(bool download)
        {
            // Nothing is queued when auto download is off, unless the caller asks for download.
            // In that case the result is 0.
            if (!download && !Covers.AutoDownloadCovers)
            {
                return 0;
            }
            string code_upper;
            int result = 0;
            foreach (LibraryFile file in Library.Files)
            {
                code_upper = file.Code.ToUpper();
                // code colection exists, but hasn't been downloaded yet
                if (!CoversToDownload.Contains(code_upper) && !FailedDownloads.Contains(code_upper))
                {
                    // cover not found in /covers folder, download it
                    if (!HasCover(code_upper))
                    {
                        CoversToDownload.Add(code_upper);
                        result++;
                    }
                }
            }
            OperationManager.DownloadCovers();
            return result;
        }

        /// <summary>
        /// Adds all missing covers codes from all devices to download property.
        /// </summary>
        /// <returns>Number of covers setted to download.</returns>
        internal static int SynchronizeFromDevices(bool download)
        {
            if (!download && !Covers.AutoDownloadCovers)
            {
                return 0;
            }
            int result = 0, counter = 0;
            IDrive drive;
            // Drives are enumerated by index until the manager returns null.
            while ((drive = DeviceManager.DeviceManager.GetWBFSDrive(counter++)) != null)
            {
                result += SynchronizeFromWBFSDrive((WBFSDrive)drive, download);
            }
            OperationManager.DownloadCovers();
            return result;
        }

        /// <summary>
        /// Synchronize all covers from one device, download missing covers.
        /// </summary>
        /// <param name="drive">Device that will be checked.</param>
        /// <returns>Number of covers downloaded.</returns>
        public static int SynchronizeFromWBFSDrive(WBFSDrive drive, bool download)
        {
            if (!download && !Covers.AutoDownloadCovers)
            {
                return 0;   
            }
            string code_upper;
            IDisc disc;
            int result = 0, counter = 0;
            // Discs are enumerated by index until the device returns null.
            while ((disc = drive._Device.GetDiscByIndex(counter++)) != null)
            {
                code_upper = disc.Code.ToUpper();
                // code colection exists, but hasn't been downloaded yet
                if (!CoversToDownload.Contains(code_upper) && !FailedDownloads.Contains(code_upper))
                {
                    // cover not found in /covers folder, download it
                    if (!HasCover(code_upper))
                    {
                        CoversToDownload.Add(code_upper);
                        result++;
                    }
                }
            }
            OperationManager.DownloadCovers();
            return result;
        }

        /// <summary>
        /// List of loader files that a game cover can have (for emulators support)
        /// </summary>
        public static List<LoaderHomebrew> Loaders = new List<LoaderHomebrew>();

        /// <summary>
        /// Set to true to search for compatible picture paths. Change to false to speed-up.
        /// </summary>
        public static bool LookForCompatiblePath = true;

        /// <summary>
        /// Downloads a cover from internet.
        /// </summary>
        /// <param name="code">Game code.</param>
        /// <param name="progress">Progress interface for cancel feature.</param>
        public static void DownloadCover(string code, ProgressIndicator progress)
        {
            System.Net.HttpWebRequest        request = null;
            System.Net.HttpWebResponse       reply   = null;
            System.IO.Stream                 stream  = null;
            IIOContext                       context = null;
            byte[]                           buffer = null;
            string full_image_name = "", small_image_name = "", region = "";
            bool original_region = false, original_tryed_with_en = false;

            // The fourth character of the game code selects the artwork region, so the code must
            // have at least four characters. For example, a code whose fourth letter is 'E' is
            // fetched from the "US" folder.
            switch (code[3])
            {
                case 'E':
                    region = "US";
                    break;
                case 'J':
                    region = "JA";
                    break;
                case 'K':
                    region = "KO";
                    break;
                case 'W':
                    region = "ZH";
                    break;
                // For an unrecognised region letter, the UI language is tried first, with one
                // retry under "EN".
                default:
                    region = Covers.UserRegion;
                    original_region = true;
                    break;
            }

            while (true)
            {
                string url = String.Format("{0}wiitdb/artwork/{1}/{2}/{3}.png",
                    DownloadHost, Download3DCovers ? "cover3D" : "cover", region, code);

                try
                {
                    request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                    request.Referer = DownloadHost;
                    // On a retry, the previous response is closed before the next request is sent.
                    if (reply != null)
                    {
                        reply.Close();
                    }
                    reply = (System.Net.HttpWebResponse)request.GetResponse();

                    stream = reply.GetResponseStream();
                    // The first 8 bytes are checked against the PNG signature. A response that is
                    // not a PNG is treated as "cover not found".
                    buffer = new byte[8];
                    // A network stream may return fewer bytes than asked, so it is read until the
                    // eight are in or the stream ends.
                    int got = 0, n;
                    while (got < 8 && (n = stream.Read(buffer, got, 8 - got)) > 0)
                        got += n;
                    if (buffer[0] != 0x89 || buffer[1] != 0x50 || buffer[2] != 0x4E || buffer[3] != 0x47 ||
                        buffer[4] != 0x0D || buffer[5] != 0x0A || buffer[6] != 0x1A || buffer[7] != 0x0A)
                    {
                        Log.LogLine(Language.log_cover_not_found, LogMessageType.Information, code);
                        if (original_region && original_tryed_with_en == false)
                        {
                            original_tryed_with_en = true;
                            region = "EN";
                            continue;
                        }
                        else
                        {
                            FailedDownloads.Add(code);
                            break;
                        }
                    }

                    full_image_name  = CoversDir + code + ".png";
                    small_image_name = ThumbsDir + code + ".png";
                    // FileMode.Create overwrites any existing cover. Writing through IOManager
                    // makes the watcher ignore this file.
                    context = IOManager.CreateIOContext(code, full_image_name, FileAccess.Write, FileShare.Read, 0, FileMode.Create);

                    if (context.Result != ERROR.NONE || context.Lock() != IORet.OK)
                    {
                        FailedDownloads.Add(code);
                        break;
                    }
                    // The signature bytes were already read off the stream, so they are written
                    // first to keep the file complete.
                    context.Write(buffer, 0, 8);
                    buffer = null;
                    buffer = new byte[0x400];
                    int transfered = 0;
                    // The body is copied in 1 KiB chunks, and cancellation is checked between
                    // chunks.
                    while ((transfered = stream.Read(buffer, 0, 0x400)) != 0 && !progress.Cancel)
                    {
                        context.Write(buffer, transfered);
                    }
                    context.Close();
                    context = null;

                    // A cancelled download deletes the partial file and is not recorded as failed,
                    // so it can be queued again.
                    if(progress.Cancel)
                    {
                        IOManager.Delete(full_image_name);
                    }
                    else
                    {
                        ResizeImage.ResizeFile(full_image_name, small_image_name, Covers.CoverWidth, Covers.CoverHeight);
                        AvaliableCovers.Add(small_image_name);
                    }
                }
                catch (Exception exc)
                {
                    Log.LogException(exc);
                    // The retry opens its own context, so one left open here is closed first.
                    if (context != null)
                    {
                        context.Close();
                        context = null;
                    }
                    if (original_region && original_tryed_with_en == false)
                    {
                        original_tryed_with_en = true;
                        region = "EN";
                        continue;
                    }
                    else
                    {
                        // it's a bad cover, what we don't need to check it at next time
                        FailedDownloads.Add(code);
                        if (File.Exists(full_image_name))
                        {
                            IOManager.Delete(full_image_name);
                        }
                        if (File.Exists(small_image_name))
                        {
                            IOManager.Delete(small_image_name);
                        }
                    }
                }
                // Any path that reaches here ends the loop. Only the "EN" retries continue it.
                break;
            }

            // Cleanup runs after every exit from the loop, covering the paths that left the
            // context or stream open.
            if (context != null)
            {
                context.Close();
            }
            if (stream != null)
            {
                stream.Close();
            }
            if (reply != null)
            {
                reply.Close();
            }
            buffer = null;
        }
    }
}
