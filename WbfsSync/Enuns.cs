/*
 * Declares the shared enumerations and delegate types, with the user-interface ones in
 * WBFSSync.AeroControls.
 */
using System;
using System.Windows.Forms;
using WBFSSync.AeroControls;
namespace WBFSSync
{
    //Enuns
    public enum OperationType : byte { Unknown = 0, 
                                       /// <summary>
                                       /// Members after Unknown take consecutive values, so Copy is
                                       /// 1 and ProgramUpdate is 11. Reordering them changes the
                                       /// number behind each kind.
                                       /// </summary>
                                       Copy, 
                                       Move, 
                                       Delete, 
                                       DiscDataChange, 
                                       RarDecompress, 
                                       ScrubDecompress, 
                                       ScrubCompress, 
                                       Format, 
                                       DeviceCloning, 
                                       CoverDownload, 
                                       ProgramUpdate }

    /// <summary>
    /// Each value is a distinct power of two, so mixed selections combine with bitwise OR; for
    /// example, Folder plus File is 3. Covers at 128 uses the last bit of the byte.
    /// </summary>
    [Flags]
    public enum SelectionType : byte { Invalid = 0, Folder = 1, File = 2, Rar = 4, Iso = 8, Disc = 16, Drive = 32, Library = 64, Covers = 128 }
    /// <summary>
    /// Off is 0, so a field left at its default value means updates are disabled.
    /// </summary>
    internal enum UpdateMode : byte { Off = 0, OnExecute, OnceADay, OnceAWeek }
    internal enum LibraryFileType : byte { Unknown = 0, Iso, Rar, Scrub }

    //Misc stuff
    internal delegate void ClipboardChangedDelegate(string[] clipboard);
    internal delegate void OperationEventDelegate(Operation operation);
    internal delegate void LibraryChangedDelegate();
}

namespace WBFSSync.AeroControls
{
    public enum ViewMode : byte { Unknown = 0, Details, Tile, Cover, List }
    public enum AeroMenuButtonMode { Normal, DropDownButton, FullDropDown, Glow }

    public delegate void PathEvent(object sender, string path);
    public delegate void QuickLinkClickDelegate(QuickLink link);
}
