using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary {
	/// <summary>
	/// The Windows Script Host shell (WScript.Shell), of which only CreateShortcut is used. The
	/// members are called through IDispatch by name, so only those used are declared.
	/// </summary>
	[ComImport, Guid("41904400-BE18-11D3-A28B-00104BD35090"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), CoClass(typeof(WshShellClass))]
	public interface WshShell {
		IWshShortcut CreateShortcut(string PathLink);
	}

	[ComImport, Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")]
	public class WshShellClass {
	}

	/// <summary>
	/// A .lnk file opened by WshShell.CreateShortcut.
	/// </summary>
	[ComImport, Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface IWshShortcut {
		string TargetPath { get; }
		string IconLocation { get; }
	}
}
