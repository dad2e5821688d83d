/*
 * Applies a staged update once the form is shown. It copies each top-level file from the first
 * subfolder of "Update\" into the working directory, deletes DevConsole.exe and three skin
 * folders, adds any missing settings to wbfssync.ini, removes the staged folder, then starts
 * WBFSSync.exe and closes. The progress bar and label follow the copy loop. ContainsVariable finds
 * settings by name, so each block of lines is added only when its setting is absent.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text;

namespace Updater
{
	public partial class FormUpdater : Form
	{
		public FormUpdater()
		{
			InitializeComponent();
		}

		private void FormUpdater_Load(object sender, EventArgs e)
		{

		}

		private void FormUpdater_Shown(object sender, EventArgs e)
		{
			if (!Directory.Exists("Update\\")) return;
			string[] Folders = Directory.GetDirectories("Update\\");
			if (Folders.Length == 0) return;
			string[] Files = Directory.GetFiles(Folders[0]);

			// Maximum equals the file count and Value is raised before each copy, so the bar is
			// full on the last file.
			progressBar_progress.Maximum = Files.Length;
			progressBar_progress.Value = 0;

			Invalidate();

			foreach (String f in Files)
			{
				progressBar_progress.Value += 1;
				label_file.Text = f;
				Invalidate();
				// A failed copy shows a warning, but the loop goes on with the remaining files and
				// the later steps still run.
				try
				{
					// Path.GetFileName drops the folder, so the file is written to the current
					// directory, overwriting any existing copy.
					File.Copy(f, Path.GetFileName(f), true);
				}
				catch
				{
					MessageBox.Show("An error occurred during the update, please download a fresh version of the program", "WBFSSync", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}

			if (File.Exists("DevConsole.exe"))
			{
				File.Delete("DevConsole.exe");
			}

			if (Directory.Exists("Skin\\_Media"))
			{
				Directory.Delete("Skin\\_Media", true);
			}
			if (Directory.Exists("Skin\\_Skin Source"))
			{
				Directory.Delete("Skin\\_Skin Source", true);
			}
			if (Directory.Exists("Skin\\_tfs"))
			{
				Directory.Delete("Skin\\_tfs", true);
			}


			if (File.Exists("wbfssync.ini"))
			{
				// Read in the system ANSI code page, the one it is written in below.
				List<string> config = new List<string>(File.ReadAllLines("wbfssync.ini", System.Text.Encoding.Default));
                if (ContainsVariable(config, "Operations.PartitionSelection") < 0)
                {
                    // New lines go right after the anchor setting. If the anchor is missing, -1 +
                    // 1 gives 0, which is reset to config.Count so the lines are appended.
                    int pos = ContainsVariable(config, "Operations.ExtractScrubbed") + 1;
                    if (pos <= 0) pos = config.Count;
                    // The post-increment keeps the inserted lines in their written order.
                    config.Insert(pos++, "Operations.PartitionSelection = 0 //0 - Apenas partição de jogo, ");
                    config.Insert(pos++, "\t\t\t\t  //1 - Remover partição de atualização, ");
                    config.Insert(pos++, "\t\t\t\t  //2 - Todas as partições");
                }

				if (ContainsVariable(config, "IgnoreDrives") < 0)
				{
					int pos = ContainsVariable(config, "NoFormatDrives") + 1;
					if (pos <= 0) pos = config.Count;
					config.Insert(pos++, "");
					config.Insert(pos++, "//Drives ignorados pelo programa");
					config.Insert(pos++, "//");
					config.Insert(pos++, "//Para cada Drive a ser excluído, adicionar a letra do drive na string IgnoreDrives");
					config.Insert(pos++, "");
					config.Insert(pos++, "IgnoreDrives = \"AB\"");
				}

				if (ContainsVariable(config, "FormatWindowCancelText") < 0)
				{
					int pos = ContainsVariable(config, "NoFormatWindow") + 1;
					if (pos <= 0) pos = config.Count;
					config.Insert(pos++, "FormatWindowCancelText = \"\"");
				}

                if (ContainsVariable(config, "Operations.AutoUpdateScrubs") < 0)
                {
					int pos = ContainsVariable(config, "Operations.ExtractScrubbed") + 1;
					if (pos <= 0) pos = config.Count;
					config.Insert(pos++, "Operations.AutoUpdateScrubs = 0");
                }

				File.WriteAllLines("wbfssync.ini", config.ToArray(), System.Text.Encoding.Default);
			}

			// Removing the staged folder recursively keeps the same update from being applied on
			// the next start.
			Directory.Delete(Folders[0], true);

			System.Diagnostics.Process.Start("WBFSSync.exe");
			Close();
		}

		/// <summary>
		/// Returns the index of the first line whose text before its first '=', trimmed, equals var
		/// ignoring case. Lines without '=' are skipped, and -1 means none matched. For example, "
		/// ignoredrives = \"AB\"" matches "IgnoreDrives".
		/// </summary>
		private int ContainsVariable(List<string> config, string var)
		{
			for (int i = 0; i < config.Count; i++)
			{
				int pos = config[i].IndexOf('=');
				if (pos < 0) continue;
				if (String.Compare(var, config[i].Substring(0, pos).Trim(), true) == 0) return i;
			}
			return -1;
		}
	}
}
