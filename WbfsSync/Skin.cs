/*
 * Keeps the program's look as shared static state: a list of skin folder names, one image field
 * for each themed UI piece, a sound path and a set of fonts. EnumerateSkins scans the skin root
 * folder and stores the bare names of its subfolders. LoadSkin reads the image fields for one
 * named skin from PNG files in that skin's folder, and sets SkinReady to true only when every read
 * succeeds. LoadFonts fills the font fields from fixed font families, without regard to the chosen
 * skin, and Dispose releases those fonts. Other code reads the public fields directly, so LoadSkin
 * and LoadFonts have to run before anything draws with them.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;

namespace WBFSSync
{
    /// <summary>
    /// Being a static class, it has no instances, so a LoadSkin call changes at once what every
    /// reader of these fields sees; there is no per-window copy of a skin.
    /// </summary>
    static class Skin
    {
        //Constants
        public const string DefaultSkin = "AeroSeven";

        /// <summary>
        /// This is a relative path, so it resolves against the process's current directory. The
        /// trailing backslash matters because LoadSkin appends the skin name right after it:
        /// "Skin\\" + "AeroSeven" gives Skin\AeroSeven. Removing the separator would make LoadSkin
        /// look in SkinAeroSeven instead.
        /// </summary>
        public static string SkinFolder = "Skin\\";
        /// <summary>
        /// LoadSkin does not read this field; it loads whatever skin name it is passed.
        /// </summary>
        public static string SelectedSkin = DefaultSkin;
        public static string FailedSkinFile = "";
        /// <summary>
        /// Set to false at the start of every LoadSkin call and set back to true only after all of
        /// that call's image reads have completed, so it is false after any failed load.
        /// </summary>
        public static bool SkinReady = false;
        /// <summary>
        /// After EnumerateSkins this holds bare folder names such as "AeroSeven", not paths. It
        /// starts as an empty array and is reset to one when enumeration throws, so this class
        /// never leaves it null.
        /// </summary>
        public static string[] AvaliableSkins = new string[0];

        //Sounds
        public static string explorer_double_click_sound = "";

        //Standard skin images
        public static Image menu_background = null;
        /// <summary>
        /// Each image field starts null and is assigned only by LoadSkin, from a PNG whose file
        /// name matches the field name plus .png. The one exception is icon_16x16_library, which is
        /// read from icon_16x16_libraries.png. Until a LoadSkin call has succeeded, some or all of
        /// these fields can still be null.
        /// </summary>
        public static Image menu_separator = null;
        public static Image menu_button_arrow = null;
        /// <summary>
        /// The menu button images come as l, m and r pieces, each in an _o and a _c variant; the r
        /// piece has separate normal and dropdown forms. The warning set has only _o variants, so
        /// it has no _c images to draw.
        /// </summary>
        public static Image menu_button_l_o = null;
        public static Image menu_button_l_c = null;
        public static Image menu_button_m_o = null;
        public static Image menu_button_m_c = null;
        public static Image menu_button_r_normal_o = null;
        public static Image menu_button_r_normal_c = null;
        public static Image menu_button_r_dropdown_o = null;
        public static Image menu_button_r_dropdown_c = null;
        public static Image menu_button_warning_l_o = null;
        public static Image menu_button_warning_m_o = null;
        public static Image menu_button_warning_r_o = null;
        /// <summary>
        /// pathbox_m and pathbox_refresh each have an _s variant, and the refresh image also has _o
        /// and _c variants; the selection pieces follow the same l, m, r pattern as the menu
        /// buttons.
        /// </summary>
        public static Image pathbox_l = null;
        public static Image pathbox_m = null;
        public static Image pathbox_m_s = null;
        public static Image pathbox_refresh = null;
        public static Image pathbox_refresh_s = null;
        public static Image pathbox_refresh_o = null;
        public static Image pathbox_refresh_c = null;
        public static Image pathbox_selection_l_o = null;
        public static Image pathbox_selection_l_c = null;
        public static Image pathbox_selection_m_o = null;
        public static Image pathbox_selection_m_c = null;
        public static Image pathbox_selection_r_o = null;
        public static Image pathbox_selection_r_c = null;
        public static Image pathbox_separator_arrow = null;
        /// <summary>
        /// The detail and tile selection images each come as three pieces (l, m, r for details; t,
        /// m, b for tiles), and each piece comes in _o, _c and _oc variants, which makes nine files
        /// per set.
        /// </summary>
        public static Image explorer_detail_selection_l_o = null;
        public static Image explorer_detail_selection_l_c = null;
        public static Image explorer_detail_selection_l_oc = null;
        public static Image explorer_detail_selection_m_o = null;
        public static Image explorer_detail_selection_m_c = null;
        public static Image explorer_detail_selection_m_oc = null;
        public static Image explorer_detail_selection_r_o = null;
        public static Image explorer_detail_selection_r_c = null;
        public static Image explorer_detail_selection_r_oc = null;
        public static Image explorer_tile_selection_t_o = null;
        public static Image explorer_tile_selection_t_c = null;
        public static Image explorer_tile_selection_t_oc = null;
        public static Image explorer_tile_selection_m_o = null;
        public static Image explorer_tile_selection_m_c = null;
        public static Image explorer_tile_selection_m_oc = null;
        public static Image explorer_tile_selection_b_o = null;
        public static Image explorer_tile_selection_b_c = null;
        public static Image explorer_tile_selection_b_oc = null;
        /// <summary>
        /// The header has two arrow images and nine piece images: l, m and r, each in a plain, an
        /// _o and a _c form.
        /// </summary>
        public static Image explorer_header_arrow_up = null;
        public static Image explorer_header_arrow_down = null;
        public static Image explorer_header_l = null;
        public static Image explorer_header_l_o = null;
        public static Image explorer_header_l_c = null;
        public static Image explorer_header_m = null;
        public static Image explorer_header_m_o = null;
        public static Image explorer_header_m_c = null;
        public static Image explorer_header_r = null;
        public static Image explorer_header_r_o = null;
        public static Image explorer_header_r_c = null;
        /// <summary>
        /// The quicklink and horizontal tab sets repeat the three-piece, three-variant layout, nine
        /// images each; the tab set uses a plain variant where quicklink uses _oc.
        /// </summary>
        public static Image quicklink_l_o = null;
        public static Image quicklink_l_c = null;
        public static Image quicklink_l_oc = null;
        public static Image quicklink_m_o = null;
        public static Image quicklink_m_c = null;
        public static Image quicklink_m_oc = null;
        public static Image quicklink_r_o = null;
        public static Image quicklink_r_c = null;
        public static Image quicklink_r_oc = null;
        public static Image tab_horizontal_l = null;
        public static Image tab_horizontal_l_o = null;
        public static Image tab_horizontal_l_c = null;
        public static Image tab_horizontal_m = null;
        public static Image tab_horizontal_m_o = null;
        public static Image tab_horizontal_m_c = null;
        public static Image tab_horizontal_r = null;
        public static Image tab_horizontal_r_o = null;
        public static Image tab_horizontal_r_c = null;
        /// <summary>
        /// There are four progress bar fill colours and a three-piece container; the five drive map
        /// block colours follow.
        /// </summary>
        public static Image progressbar_blue = null;
        public static Image progressbar_green = null;
        public static Image progressbar_red = null;
        public static Image progressbar_gray = null;
        public static Image progresscontainer_l = null;
        public static Image progresscontainer_m = null;
        public static Image progresscontainer_r = null;
        public static Image drivemapblock_blue = null;
        public static Image drivemapblock_red = null;
        public static Image drivemapblock_green = null;
        public static Image drivemapblock_yellow = null;
        public static Image drivemapblock_gray = null;
        /// <summary>
        /// The icon fields carry their pixel size in the name (11, 16, 48 or 72). The images are
        /// used as loaded; nothing in this class resizes them or checks their dimensions.
        /// </summary>
        public static Image icon_16x16_desktop = null;
        public static Image icon_16x16_documents = null;
        public static Image icon_16x16_folder = null;
        public static Image icon_16x16_file = null;
        public static Image icon_16x16_zip = null;
        public static Image icon_16x16_iso = null;
        public static Image icon_16x16_disc = null;
        public static Image icon_16x16_covers = null;
        public static Image icon_16x16_favorites = null;
        public static Image icon_16x16_library = null;
        public static Image icon_16x16_computer = null;
        public static Image icon_16x16_harddrive = null;
        public static Image icon_16x16_usbdrive = null;
        public static Image icon_16x16_windrive = null;
        public static Image icon_16x16_cddrive = null;
        public static Image icon_16x16_cddrive_full = null;
        public static Image icon_16x16_wbfsdrive = null;
        public static Image icon_16x16_floppydrive = null;
        public static Image icon_48x48_harddrive = null;
        public static Image icon_48x48_usbdrive = null;
        public static Image icon_48x48_windrive = null;
        public static Image icon_48x48_cddrive = null;
        public static Image icon_48x48_cddrive_full = null;
        public static Image icon_48x48_wbfsdrive = null;
        public static Image icon_48x48_floppydrive = null;
        public static Image icon_48x48_bigfloppydrive = null;
        public static Image icon_48x48_wiidisc = null;
        public static Image icon_48x48_wiidisc_jap = null;
        public static Image icon_48x48_wiidisc_usa = null;
        public static Image icon_48x48_wiidisc_eur = null;
        public static Image icon_48x48_wiidisc_unk = null;
        public static Image icon_48x48_folder = null;
        public static Image icon_48x48_file = null;
        public static Image icon_48x48_zip = null;
        public static Image icon_48x48_iso = null;
        public static Image icon_72x72_folder = null;
        public static Image icon_72x72_file = null;
        public static Image icon_72x72_zip = null;
        public static Image icon_72x72_iso = null;
        /// <summary>
        /// Each 11x11 icon is paired with an _o variant, which makes eight files in all.
        /// </summary>
        public static Image icon_11x11_export_covers = null;
        public static Image icon_11x11_export_covers_o = null;
        public static Image icon_11x11_add = null;
        public static Image icon_11x11_add_o = null;
        public static Image icon_11x11_remove = null;
        public static Image icon_11x11_remove_o = null;
        public static Image icon_11x11_ripdvd = null;
        public static Image icon_11x11_ripdvd_o = null;
        public static Image icon_16x16_cut = null;
        public static Image icon_16x16_copy = null;
        public static Image icon_16x16_paste = null;
        public static Image icon_16x16_delete = null;
        public static Image icon_16x16_log_error = null;
        public static Image icon_16x16_log_warning = null;
        public static Image icon_16x16_log_message = null;
        public static Image icon_16x16_log = null;
        public static Image icon_16x16_clipboard = null;
        public static Image icon_16x16_operations = null;
        public static Image icon_16x16_config = null;
        public static Image icon_16x16_donate = null;
        public static Image icon_16x16_help = null;
        public static Image icon_16x16_view_cover = null;
        public static Image icon_16x16_view_tile = null;
        public static Image icon_16x16_view_details = null;
        public static Image icon_16x16_view_list = null;
        /// <summary>
        /// The cover placeholders and shadows come in a normal and a big size, and both sizes must
        /// be present for LoadSkin to succeed.
        /// </summary>
        public static Image cover_nocover = null;
        public static Image cover_nocover_big = null;
        public static Image cover_shadow = null;
        public static Image cover_shadow_big = null;
        /// <summary>
        /// The fonts are not part of a skin. LoadSkin never touches them; they are set only by
        /// LoadFonts and released by Dispose.
        /// </summary>
        public static Font CaptionFont = null;
        public static Font DefaultFont = null;
        public static Font DialogFont = null;
        public static Font IconTitleFont = null;
        public static Font MenuFont = null;
        public static Font MessageBoxFont = null;
        public static Font SmallCaptionFont = null;
        public static Font StatusFont = null;

        //Enumerate all the avaliable skins and save the list for later
        public static int EnumerateSkins()
        {
            // count is assigned only after GetDirectories returns. If that call throws, the method
            // reports zero skins.
            int count = 0;

            // A missing or unreadable skin root ends up in the catch below, so this method does
            // not throw to its caller.
            try
            {
                // GetDirectories returns paths that keep the SkinFolder prefix, for example
                // Skin\AeroSeven. It throws DirectoryNotFoundException if the folder does not
                // exist. Every subfolder is counted, whether or not it holds a complete set of
                // skin images.
                AvaliableSkins = Directory.GetDirectories(SkinFolder);
                count = AvaliableSkins.Length;

                // The array is rewritten in place, so once the loop finishes AvaliableSkins holds
                // names in the same order GetDirectories returned them.
                for (int i = 0; i < count; i++)
                {
                    // DirectoryInfo.Name keeps only the last path segment, so "Skin\AeroSeven"
                    // becomes "AeroSeven". That is the form LoadSkin expects as its skin argument.
                    AvaliableSkins[i] = (new DirectoryInfo(AvaliableSkins[i])).Name;
                }
            }
            catch (Exception ex)
            {
                // After logging, the list is reset so callers see an empty list instead of stale
                // names left from an earlier successful call.
                Log.LogException(ex);
                AvaliableSkins = new string[0];
            }

            // When enumeration succeeds, this equals AvaliableSkins.Length; for a skin root with
            // two subfolders it returns 2.
            return count;
        }

        //Load the skin
        public static bool LoadSkin(string skin)
        {
            // Cleared before any file is read. While a load is running, or after it fails, the
            // flag does not claim that the previous skin is intact, even though some of its images
            // may already have been replaced.
            SkinReady = false;

            // Every read sits in one try block, so the first file that fails stops the whole load;
            // the remaining fields are not assigned.
            try
            {
                // Only the path is built here. The WAV file is not opened or checked for
                // existence, so a skin without it still loads and reports success.
                explorer_double_click_sound = SkinFolder + skin + @"\explorer_double_click.wav";

                // Every image path is SkinFolder + skin + "\\name.png". For skin "AeroSeven" this
                // gives Skin\AeroSeven\menu_background.png, relative to the current directory. A
                // null skin concatenates as an empty string, so the files are then looked for
                // directly under the Skin folder. Image.FromFile throws FileNotFoundException for
                // a missing file and OutOfMemoryException for a file that is not a valid image;
                // both land in the catch below.
                menu_background = Image.FromFile(SkinFolder + skin + @"\menu_background.png");
                menu_separator = Image.FromFile(SkinFolder + skin + @"\menu_separator.png");
                menu_button_arrow = Image.FromFile(SkinFolder + skin + @"\menu_button_arrow.png");
                menu_button_l_o = Image.FromFile(SkinFolder + skin + @"\menu_button_l_o.png");
                menu_button_l_c = Image.FromFile(SkinFolder + skin + @"\menu_button_l_c.png");
                menu_button_m_o = Image.FromFile(SkinFolder + skin + @"\menu_button_m_o.png");
                menu_button_m_c = Image.FromFile(SkinFolder + skin + @"\menu_button_m_c.png");
                menu_button_r_normal_o = Image.FromFile(SkinFolder + skin + @"\menu_button_r_normal_o.png");
                menu_button_r_normal_c = Image.FromFile(SkinFolder + skin + @"\menu_button_r_normal_c.png");
                menu_button_r_dropdown_o = Image.FromFile(SkinFolder + skin + @"\menu_button_r_dropdown_o.png");
                menu_button_r_dropdown_c = Image.FromFile(SkinFolder + skin + @"\menu_button_r_dropdown_c.png");
                menu_button_warning_l_o = Image.FromFile(SkinFolder + skin + @"\menu_button_warning_l_o.png");
                menu_button_warning_m_o = Image.FromFile(SkinFolder + skin + @"\menu_button_warning_m_o.png");
                menu_button_warning_r_o = Image.FromFile(SkinFolder + skin + @"\menu_button_warning_r_o.png");

                // Image.FromFile keeps its source file locked for as long as the Image object
                // lives. The PNGs of a loaded skin therefore cannot be replaced or deleted while
                // the program holds these images.
                pathbox_l = Image.FromFile(SkinFolder + skin + @"\pathbox_l.png");
                pathbox_m = Image.FromFile(SkinFolder + skin + @"\pathbox_m.png");
                pathbox_m_s = Image.FromFile(SkinFolder + skin + @"\pathbox_m_s.png");
                pathbox_refresh = Image.FromFile(SkinFolder + skin + @"\pathbox_refresh.png");
                pathbox_refresh_s = Image.FromFile(SkinFolder + skin + @"\pathbox_refresh_s.png");
                pathbox_refresh_o = Image.FromFile(SkinFolder + skin + @"\pathbox_refresh_o.png");
                pathbox_refresh_c = Image.FromFile(SkinFolder + skin + @"\pathbox_refresh_c.png");

                pathbox_selection_l_o = Image.FromFile(SkinFolder + skin + @"\pathbox_selection_l_o.png");
                pathbox_selection_l_c = Image.FromFile(SkinFolder + skin + @"\pathbox_selection_l_c.png");
                pathbox_selection_m_o = Image.FromFile(SkinFolder + skin + @"\pathbox_selection_m_o.png");
                pathbox_selection_m_c = Image.FromFile(SkinFolder + skin + @"\pathbox_selection_m_c.png");
                pathbox_selection_r_o = Image.FromFile(SkinFolder + skin + @"\pathbox_selection_r_o.png");
                pathbox_selection_r_c = Image.FromFile(SkinFolder + skin + @"\pathbox_selection_r_c.png");
                pathbox_separator_arrow = Image.FromFile(SkinFolder + skin + @"\pathbox_separator_arrow.png");

                // The tile selection images are read before the detail selection images. The order
                // affects only which fields already hold new images if a later file fails.
                explorer_tile_selection_t_o = Image.FromFile(SkinFolder + skin + @"\explorer_tile_selection_t_o.png");
                explorer_tile_selection_t_c = Image.FromFile(SkinFolder + skin + @"\explorer_tile_selection_t_c.png");
                explorer_tile_selection_t_oc = Image.FromFile(SkinFolder + skin + @"\explorer_tile_selection_t_oc.png");
                explorer_tile_selection_m_o = Image.FromFile(SkinFolder + skin + @"\explorer_tile_selection_m_o.png");
                explorer_tile_selection_m_c = Image.FromFile(SkinFolder + skin + @"\explorer_tile_selection_m_c.png");
                explorer_tile_selection_m_oc = Image.FromFile(SkinFolder + skin + @"\explorer_tile_selection_m_oc.png");
                explorer_tile_selection_b_o = Image.FromFile(SkinFolder + skin + @"\explorer_tile_selection_b_o.png");
                explorer_tile_selection_b_c = Image.FromFile(SkinFolder + skin + @"\explorer_tile_selection_b_c.png");
                explorer_tile_selection_b_oc = Image.FromFile(SkinFolder + skin + @"\explorer_tile_selection_b_oc.png");

                explorer_detail_selection_l_o = Image.FromFile(SkinFolder + skin + @"\explorer_detail_selection_l_o.png");
                explorer_detail_selection_l_c = Image.FromFile(SkinFolder + skin + @"\explorer_detail_selection_l_c.png");
                explorer_detail_selection_l_oc = Image.FromFile(SkinFolder + skin + @"\explorer_detail_selection_l_oc.png");
                explorer_detail_selection_m_o = Image.FromFile(SkinFolder + skin + @"\explorer_detail_selection_m_o.png");
                explorer_detail_selection_m_c = Image.FromFile(SkinFolder + skin + @"\explorer_detail_selection_m_c.png");
                explorer_detail_selection_m_oc = Image.FromFile(SkinFolder + skin + @"\explorer_detail_selection_m_oc.png");
                explorer_detail_selection_r_o = Image.FromFile(SkinFolder + skin + @"\explorer_detail_selection_r_o.png");
                explorer_detail_selection_r_c = Image.FromFile(SkinFolder + skin + @"\explorer_detail_selection_r_c.png");
                explorer_detail_selection_r_oc = Image.FromFile(SkinFolder + skin + @"\explorer_detail_selection_r_oc.png");
                explorer_header_arrow_up = Image.FromFile(SkinFolder + skin + @"\explorer_header_arrow_up.png");
                explorer_header_arrow_down = Image.FromFile(SkinFolder + skin + @"\explorer_header_arrow_down.png");
                explorer_header_l = Image.FromFile(SkinFolder + skin + @"\explorer_header_l.png");
                explorer_header_l_o = Image.FromFile(SkinFolder + skin + @"\explorer_header_l_o.png");
                explorer_header_l_c = Image.FromFile(SkinFolder + skin + @"\explorer_header_l_c.png");
                explorer_header_m = Image.FromFile(SkinFolder + skin + @"\explorer_header_m.png");
                explorer_header_m_o = Image.FromFile(SkinFolder + skin + @"\explorer_header_m_o.png");
                explorer_header_m_c = Image.FromFile(SkinFolder + skin + @"\explorer_header_m_c.png");
                explorer_header_r = Image.FromFile(SkinFolder + skin + @"\explorer_header_r.png");
                explorer_header_r_o = Image.FromFile(SkinFolder + skin + @"\explorer_header_r_o.png");
                explorer_header_r_c = Image.FromFile(SkinFolder + skin + @"\explorer_header_r_c.png");

                quicklink_l_o = Image.FromFile(SkinFolder + skin + @"\quicklink_l_o.png");
                quicklink_l_c = Image.FromFile(SkinFolder + skin + @"\quicklink_l_c.png");
                quicklink_l_oc = Image.FromFile(SkinFolder + skin + @"\quicklink_l_oc.png");
                quicklink_m_o = Image.FromFile(SkinFolder + skin + @"\quicklink_m_o.png");
                quicklink_m_c = Image.FromFile(SkinFolder + skin + @"\quicklink_m_c.png");
                quicklink_m_oc = Image.FromFile(SkinFolder + skin + @"\quicklink_m_oc.png");
                quicklink_r_o = Image.FromFile(SkinFolder + skin + @"\quicklink_r_o.png");
                quicklink_r_c = Image.FromFile(SkinFolder + skin + @"\quicklink_r_c.png");
                quicklink_r_oc = Image.FromFile(SkinFolder + skin + @"\quicklink_r_oc.png");

                tab_horizontal_l = Image.FromFile(SkinFolder + skin + @"\tab_horizontal_l.png");
                tab_horizontal_l_o = Image.FromFile(SkinFolder + skin + @"\tab_horizontal_l_o.png");
                tab_horizontal_l_c = Image.FromFile(SkinFolder + skin + @"\tab_horizontal_l_c.png");
                tab_horizontal_m = Image.FromFile(SkinFolder + skin + @"\tab_horizontal_m.png");
                tab_horizontal_m_o = Image.FromFile(SkinFolder + skin + @"\tab_horizontal_m_o.png");
                tab_horizontal_m_c = Image.FromFile(SkinFolder + skin + @"\tab_horizontal_m_c.png");
                tab_horizontal_r = Image.FromFile(SkinFolder + skin + @"\tab_horizontal_r.png");
                tab_horizontal_r_o = Image.FromFile(SkinFolder + skin + @"\tab_horizontal_r_o.png");
                tab_horizontal_r_c = Image.FromFile(SkinFolder + skin + @"\tab_horizontal_r_c.png");

                progressbar_blue = Image.FromFile(SkinFolder + skin + @"\progressbar_blue.png");
                progressbar_green = Image.FromFile(SkinFolder + skin + @"\progressbar_green.png");
                progressbar_red = Image.FromFile(SkinFolder + skin + @"\progressbar_red.png");
                progressbar_gray = Image.FromFile(SkinFolder + skin + @"\progressbar_gray.png");
                progresscontainer_l = Image.FromFile(SkinFolder + skin + @"\progresscontainer_l.png");
                progresscontainer_m = Image.FromFile(SkinFolder + skin + @"\progresscontainer_m.png");
                progresscontainer_r = Image.FromFile(SkinFolder + skin + @"\progresscontainer_r.png");

                drivemapblock_blue = Image.FromFile(SkinFolder + skin + @"\drivemapblock_blue.png");
                drivemapblock_red = Image.FromFile(SkinFolder + skin + @"\drivemapblock_red.png");
                drivemapblock_green = Image.FromFile(SkinFolder + skin + @"\drivemapblock_green.png");
                drivemapblock_yellow = Image.FromFile(SkinFolder + skin + @"\drivemapblock_yellow.png");
                drivemapblock_gray = Image.FromFile(SkinFolder + skin + @"\drivemapblock_gray.png");

                icon_16x16_desktop = Image.FromFile(SkinFolder + skin + @"\icon_16x16_desktop.png");
                icon_16x16_documents = Image.FromFile(SkinFolder + skin + @"\icon_16x16_documents.png");
                icon_16x16_folder = Image.FromFile(SkinFolder + skin + @"\icon_16x16_folder.png");
                icon_16x16_file = Image.FromFile(SkinFolder + skin + @"\icon_16x16_file.png");
                icon_16x16_zip = Image.FromFile(SkinFolder + skin + @"\icon_16x16_zip.png");
                icon_16x16_iso = Image.FromFile(SkinFolder + skin + @"\icon_16x16_iso.png");
                icon_16x16_disc = Image.FromFile(SkinFolder + skin + @"\icon_16x16_disc.png");
                icon_16x16_covers = Image.FromFile(SkinFolder + skin + @"\icon_16x16_covers.png");
                icon_16x16_favorites = Image.FromFile(SkinFolder + skin + @"\icon_16x16_favorites.png");
                // The field name and the file name differ here. A skin folder must provide
                // icon_16x16_libraries.png, or this read throws and the whole skin fails to load.
                icon_16x16_library = Image.FromFile(SkinFolder + skin + @"\icon_16x16_libraries.png");
                icon_16x16_computer = Image.FromFile(SkinFolder + skin + @"\icon_16x16_computer.png");
                icon_16x16_harddrive = Image.FromFile(SkinFolder + skin + @"\icon_16x16_harddrive.png");
                icon_16x16_usbdrive = Image.FromFile(SkinFolder + skin + @"\icon_16x16_usbdrive.png");
                icon_16x16_windrive = Image.FromFile(SkinFolder + skin + @"\icon_16x16_windrive.png");
                icon_16x16_cddrive = Image.FromFile(SkinFolder + skin + @"\icon_16x16_cddrive.png");
                icon_16x16_cddrive_full = Image.FromFile(SkinFolder + skin + @"\icon_16x16_cddrive_full.png");
                icon_16x16_wbfsdrive = Image.FromFile(SkinFolder + skin + @"\icon_16x16_wbfsdrive.png");
                icon_16x16_floppydrive = Image.FromFile(SkinFolder + skin + @"\icon_16x16_floppydrive.png");

                // The drive icons and the Wii disc icons at this size are required files like all
                // the others. A skin without a regional disc variant fails to load rather than
                // falling back to the generic one.
                icon_48x48_harddrive = Image.FromFile(SkinFolder + skin + @"\icon_48x48_harddrive.png"); ;
                icon_48x48_usbdrive = Image.FromFile(SkinFolder + skin + @"\icon_48x48_usbdrive.png");
                icon_48x48_windrive = Image.FromFile(SkinFolder + skin + @"\icon_48x48_windrive.png");
                icon_48x48_cddrive = Image.FromFile(SkinFolder + skin + @"\icon_48x48_cddrive.png");
                icon_48x48_cddrive_full = Image.FromFile(SkinFolder + skin + @"\icon_48x48_cddrive_full.png");
                icon_48x48_wbfsdrive = Image.FromFile(SkinFolder + skin + @"\icon_48x48_wbfsdrive.png");
                icon_48x48_floppydrive = Image.FromFile(SkinFolder + skin + @"\icon_48x48_floppydrive.png");
                icon_48x48_bigfloppydrive = Image.FromFile(SkinFolder + skin + @"\icon_48x48_bigfloppydrive.png");
                icon_48x48_wiidisc = Image.FromFile(SkinFolder + skin + @"\icon_48x48_wiidisc.png");
                icon_48x48_wiidisc_jap = Image.FromFile(SkinFolder + skin + @"\icon_48x48_wiidisc_jap.png");
                icon_48x48_wiidisc_usa = Image.FromFile(SkinFolder + skin + @"\icon_48x48_wiidisc_usa.png");
                icon_48x48_wiidisc_eur = Image.FromFile(SkinFolder + skin + @"\icon_48x48_wiidisc_eur.png");
                icon_48x48_wiidisc_unk = Image.FromFile(SkinFolder + skin + @"\icon_48x48_wiidisc_unk.png");
                icon_48x48_folder = Image.FromFile(SkinFolder + skin + @"\icon_48x48_folder.png");
                icon_48x48_file = Image.FromFile(SkinFolder + skin + @"\icon_48x48_file.png");
                icon_48x48_zip = Image.FromFile(SkinFolder + skin + @"\icon_48x48_zip.png");
                icon_48x48_iso = Image.FromFile(SkinFolder + skin + @"\icon_48x48_iso.png");

                // The 72x72 set covers only folder, file, zip and iso; no drive or disc icons
                // exist at this size.
                icon_72x72_folder = Image.FromFile(SkinFolder + skin + @"\icon_72x72_folder.png");
                icon_72x72_file = Image.FromFile(SkinFolder + skin + @"\icon_72x72_file.png");
                icon_72x72_zip = Image.FromFile(SkinFolder + skin + @"\icon_72x72_zip.png");
                icon_72x72_iso = Image.FromFile(SkinFolder + skin + @"\icon_72x72_iso.png");

                // The eleven-pixel icons are read as four plain and _o pairs. Each file in a pair
                // is required on its own.
                icon_11x11_export_covers = Image.FromFile(SkinFolder + skin + @"\icon_11x11_export_covers.png");
                icon_11x11_export_covers_o = Image.FromFile(SkinFolder + skin + @"\icon_11x11_export_covers_o.png");
                icon_11x11_add = Image.FromFile(SkinFolder + skin + @"\icon_11x11_add.png");
                icon_11x11_add_o = Image.FromFile(SkinFolder + skin + @"\icon_11x11_add_o.png");
                icon_11x11_remove = Image.FromFile(SkinFolder + skin + @"\icon_11x11_remove.png");
                icon_11x11_remove_o = Image.FromFile(SkinFolder + skin + @"\icon_11x11_remove_o.png");
                icon_11x11_ripdvd = Image.FromFile(SkinFolder + skin + @"\icon_11x11_ripdvd.png");
                icon_11x11_ripdvd_o = Image.FromFile(SkinFolder + skin + @"\icon_11x11_ripdvd_o.png");

                // The toolbar, log and view icons reuse the 16x16 naming, so they follow the same
                // name-plus-.png rule as the drive icons above.
                icon_16x16_cut = Image.FromFile(SkinFolder + skin + @"\icon_16x16_cut.png");
                icon_16x16_copy = Image.FromFile(SkinFolder + skin + @"\icon_16x16_copy.png");
                icon_16x16_paste = Image.FromFile(SkinFolder + skin + @"\icon_16x16_paste.png");
                icon_16x16_delete = Image.FromFile(SkinFolder + skin + @"\icon_16x16_delete.png");
                icon_16x16_log_error = Image.FromFile(SkinFolder + skin + @"\icon_16x16_log_error.png");
                icon_16x16_log_warning = Image.FromFile(SkinFolder + skin + @"\icon_16x16_log_warning.png");
                icon_16x16_log_message = Image.FromFile(SkinFolder + skin + @"\icon_16x16_log_message.png");
                icon_16x16_log = Image.FromFile(SkinFolder + skin + @"\icon_16x16_log.png");
                icon_16x16_clipboard = Image.FromFile(SkinFolder + skin + @"\icon_16x16_clipboard.png");
                icon_16x16_operations = Image.FromFile(SkinFolder + skin + @"\icon_16x16_operations.png");
                icon_16x16_config = Image.FromFile(SkinFolder + skin + @"\icon_16x16_config.png");
                icon_16x16_donate = Image.FromFile(SkinFolder + skin + @"\icon_16x16_donate.png");
                icon_16x16_help = Image.FromFile(SkinFolder + skin + @"\icon_16x16_help.png");
                icon_16x16_view_cover = Image.FromFile(SkinFolder + skin + @"\icon_16x16_view_cover.png");
                icon_16x16_view_tile = Image.FromFile(SkinFolder + skin + @"\icon_16x16_view_tile.png");
                icon_16x16_view_details = Image.FromFile(SkinFolder + skin + @"\icon_16x16_view_details.png");
                icon_16x16_view_list = Image.FromFile(SkinFolder + skin + @"\icon_16x16_view_list.png");

                // The cover images are the last reads. Once cover_shadow has loaded, the try block
                // has finished without a failure.
                cover_nocover = Image.FromFile(SkinFolder + skin + @"\cover_nocover.png");
                cover_nocover_big = Image.FromFile(SkinFolder + skin + @"\cover_nocover_big.png");
                cover_shadow_big = Image.FromFile(SkinFolder + skin + @"\cover_shadow_big.png");
                cover_shadow = Image.FromFile(SkinFolder + skin + @"\cover_shadow.png");
            }
            catch (Exception ex)
            {
                // On any failure the exception is logged and false is returned, with SkinReady
                // still false. Fields assigned before the failing file now hold images from the
                // new skin, while the rest keep their previous values (null on a first load). The
                // fields can therefore mix two skins until a later LoadSkin call succeeds.
                Log.LogException(ex);
                return false;
            }

            // This is reached only after every Image.FromFile call above has returned without
            // throwing.
            SkinReady = true;
            return true;
        }

        //Load and set up the standard .NET fonts
        public static void LoadFonts()
        {
            //Load Standard Fonts
            CaptionFont = new Font("Segoe UI", 9, FontStyle.Regular, GraphicsUnit.Point);
            // These are fixed families and point sizes: 9 pt Segoe UI for most fields, 8.25 pt
            // Microsoft Sans Serif for DefaultFont and 8 pt Tahoma for DialogFont. They do not
            // depend on the loaded skin. Each call creates new Font objects and assigns them over
            // the current fields.
            DefaultFont = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Regular, GraphicsUnit.Point);
            DialogFont = new Font("Tahoma", 8, FontStyle.Regular, GraphicsUnit.Point);
            IconTitleFont = new Font("Segoe UI", 9, FontStyle.Regular, GraphicsUnit.Point);
            MenuFont = new Font("Segoe UI", 9, FontStyle.Regular, GraphicsUnit.Point);
            MessageBoxFont = new Font("Segoe UI", 9, FontStyle.Regular, GraphicsUnit.Point);
            SmallCaptionFont = new Font("Segoe UI", 9, FontStyle.Regular, GraphicsUnit.Point);
            StatusFont = new Font("Segoe UI", 9, FontStyle.Regular, GraphicsUnit.Point);

            //Try using system fonts
            if (CaptionFont == null) CaptionFont = new Font(SystemFonts.CaptionFont, FontStyle.Regular);
            if (DefaultFont == null) DefaultFont = new Font(SystemFonts.DefaultFont, FontStyle.Regular);
            if (DialogFont == null) DialogFont = new Font(SystemFonts.DialogFont, FontStyle.Regular);
            if (IconTitleFont == null) IconTitleFont = new Font(SystemFonts.IconTitleFont, FontStyle.Regular);
            if (MenuFont == null) MenuFont = new Font(SystemFonts.MenuFont, FontStyle.Regular);
            if (MessageBoxFont == null) MessageBoxFont = new Font(SystemFonts.MessageBoxFont, FontStyle.Regular);
            if (SmallCaptionFont == null) SmallCaptionFont = new Font(SystemFonts.SmallCaptionFont, FontStyle.Regular);
            if (StatusFont == null) StatusFont = new Font(SystemFonts.StatusFont, FontStyle.Regular);
        }

        //Free any resources
        public static int Dispose(string configfile)
        {
            //Dispose the fonts
            if (CaptionFont != null) CaptionFont.Dispose();
            // The null checks let this run before LoadFonts has ever been called. The fields still
            // point at the disposed fonts afterwards, so any drawing that uses them after this
            // call fails unless LoadFonts assigns new ones. Only the fonts are released here; the
            // image fields are left as they are.
            if (DefaultFont != null) DefaultFont.Dispose();
            if (DialogFont != null) DialogFont.Dispose();
            if (IconTitleFont != null) IconTitleFont.Dispose();
            if (MenuFont != null) MenuFont.Dispose();
            if (MessageBoxFont != null) MessageBoxFont.Dispose();
            if (SmallCaptionFont != null) SmallCaptionFont.Dispose();
            if (StatusFont != null) StatusFont.Dispose();

            // The method returns 0 on every call, since no step here reports a failure.
            return 0;
        }
    }
}
