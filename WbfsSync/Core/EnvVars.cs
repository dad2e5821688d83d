using System;
using Microsoft.Win32;
using System.IO;

namespace WbfsSync.Core {
	/// <summary>
	/// Provides various static methods for using the calculating and fetching site environment variables.
	/// </summary>
	public static class EnvVars {
		/// <summary>
		/// Determines if a path contains an environment variable by checking for the existence of two '%'.
		/// </summary>
		/// <param name="path">Path to check for an environment variable containing two %'s</param>
		public static bool HasVar(string path) {
			// True only when the path starts with '%' and another '%' follows at index 2 or later,
			// so "%%" is not a variable. A non-empty path is required.
			return path[0] == '%' && path.IndexOf('%', 1) > 1;
		}

		/// <summary>
		/// Determines if the desired path uses an environment var reserved for a virtual place.
		/// </summary>
		/// <param name="path">Path that may contain a virtual path environment variable.</param>
		public static bool VirtualPlace(string path) {
			if(path[0] != '%') return false;

			int end = path.IndexOf('%', 1);
			if(end < 0) return false;
			// Names are matched case-insensitively; only these four count as virtual places.
			string var = path.Substring(1, end - 1).ToLower();
			if(var == "computer") return true;
			if(var == "libraries") return true;
			if(var == "favorites") return true;
			if(var == "recent") return true;
			return false;
		}

		/// <summary>
		/// Expands the environment variable at the front of the specified path if present.
		/// </summary>
		/// <param name="path">Desired path containing environment variable. See GetDesktop function for example.</param>
		public static string Expand(string path) {
			if(path[0] != '%') return path;

			int end = path.IndexOf('%', 1);
			if(end < 0) return path;
			string var = path.Substring(1, end - 1).ToLower();
			if(string.CompareOrdinal(var, "desktop") == 0) {
				// Text after the closing '%' is kept, so "%desktop%\a" becomes the desktop
				// directory plus "\a".
				path = path.Remove(0, end + 1); path = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + path;
			}
			else if(string.CompareOrdinal(var, "computer") == 0) {
				// "%computer%" is ten characters, so removing eleven also drops the separator
				// after it: "%computer%\C:\" becomes "C:\".
				if(path.Length <= 11) path = "%computer%";
				else path = path.Remove(0, 11);
			}
			else if(string.CompareOrdinal(var, "documents") == 0) {
				path = path.Remove(0, end + 1); path = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + path;
			}
			else if(string.CompareOrdinal(var, "favorites") == 0) {
				path = path.Remove(0, end + 1); path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\Links" + path;
			}
			else if(string.CompareOrdinal(var, "recent") == 0) {
				path = path.Remove(0, end + 1); path = Environment.GetFolderPath(Environment.SpecialFolder.Recent) + path;
			}
			else if(string.CompareOrdinal(var, "downloads") == 0) {
				path = path.Remove(0, end + 1); path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\Downloads" + path;
			}
			return path;
		}

		/// <summary>
		/// Expands the specified environment variable into its true name for display purposes.
		/// </summary>
		/// <param name="var">Environment variable with % before and after. ex: "%desktop%"</param>
		public static string GetVarString(string var) {
			var = var.ToLower();
			if(var == "%computer%") return "Computer";
			if(var == "%desktop%") return "Desktop";
			if(var == "%documents%") return "Documents";
			if(var == "%favorites%") return "Favorites";
			if(var == "%libraries%") return "Libraries";
			if(var == "%recent%") return "Recent Places";
			if(var == "%downloads%") return "Downloads";
			return var;
		}
	}
}
