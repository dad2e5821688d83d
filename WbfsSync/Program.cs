/*
 * Starts a single instance of the WBFSSync window, first relaunching itself elevated when not an
 * administrator and handing off to updater.exe when updates are pending; the -noelevate, -noupdate
 * and -nolastchanceexception flags skip these steps.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Windows.Forms;
using System.Security.Principal;
using System.IO;

namespace WBFSSync {
	static class Program {
		/// <summary>
		/// The main program starting.
		/// </summary>
		[STAThread]
		static void Main(params string[] args) {
			//If another instance is already running, exit.
			if(Process.GetProcessesByName("WBFSSync").Length > 1)
				return;
			if(!args.Contains("-noelevate")) {
				// Major version 6 is Windows Vista onward, where the runas verb requests
				// elevation.
				if(Environment.OSVersion.Version.Major >= 6) {
					WindowsIdentity identity = WindowsIdentity.GetCurrent();
					WindowsPrincipal principal = new WindowsPrincipal(identity);
					if(!principal.IsInRole(WindowsBuiltInRole.Administrator)) {
						try {
							new Process() {
								StartInfo = {
									FileName = Application.ExecutablePath,
									Arguments = string.Join(" ", args),
									Verb="runas"
								}
							}.Start();
						} catch {
							//Out of luck, user cancelled.
						}
						// Exits whether the elevated copy started or the prompt was declined.
						return;
					}
				}
			}
			if(!args.Contains("-noupdate")) {
				// Any subfolder of Update, relative to the working directory, counts as a pending
				// update.
				if(Directory.Exists("Update\\") && Directory.GetDirectories("Update\\").Length > 0) {
					Process.Start("updater.exe");
					return;
				}
			}
			//Start the program
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Log.Begin();
			if(args.Contains("-nolastchanceexception"))
				Application.Run(new FormWBFSSync());
			else {
				try {
					Application.Run(new FormWBFSSync());
				} catch (Exception ex) {
					// Logs and reports the crash, then falls through to Log.End.
					Log.LogException(ex);
					MessageBox.Show(Language.exception_lastchance, "WBFSSync",
							MessageBoxButtons.OK, MessageBoxIcon.Hand,
							MessageBoxDefaultButton.Button1);
				}
			}
			Log.End();
		}
	}
}
