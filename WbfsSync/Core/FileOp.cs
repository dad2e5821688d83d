using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using WBFSe3.Formats;
using WBFSe3.IO;
using WBFSe3.Streams;
using WBFSe3.Wbfs;
using WbfsSync.Core.Operations;
using WbfsSync.Dialogs;

namespace WbfsSync.Core
{
	/// <summary>
	/// File operations
	/// </summary>
	public static class FileOp
	{
		#region Current load

		/// <summary>
		/// Current load operation, null if none
		/// </summary>
		private static FolderOperation CurrentLoadOperation;

		/// <summary>
		/// Begin loading a path
		/// </summary>
		/// <param name="path">Path to load</param>
		/// <param name="asyncResponse">Response function</param>
		public static void BeginLoadingFolder(string path, OperationDelegate asyncResponse)
		{
			// Only one load runs at a time. A previous load is canceled before its field is
			// replaced, so its thread stops at the next check and its results are not mixed with
			// the new listing.
			if(CurrentLoadOperation != null)
				CurrentLoadOperation.Cancel();

			// The counts start at one item with no progress, so responses sent directly from this
			// method see a single complete step.
			CurrentLoadOperation = new FolderOperation("Load", OperationType.Load);
			CurrentLoadOperation.CurrentCount = 1;
			CurrentLoadOperation.TotalCount = 1;
			CurrentLoadOperation.Current = 0;
			CurrentLoadOperation.Total = 0;

			// Check drive type
			WbfsError rc;
			WbfsDriveInfo drive;
			if((rc = WbfsDriveInfo.GetDrive(path, out drive)) != WbfsError.None)
			{
				MessageBox.Show(string.Format("Failed to open drive, error {0}", rc), "WbfsSync", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}
			WbfsPath paths;
			// A drive that is not a WBFS partition is read as a normal folder. Its subfolders are
			// reported first, and System folders are skipped.
			if(!drive.IsWbfs)
			{
				// Load non-WBFS directory
				try
				{
					paths = new WbfsPath(path);

					DirectoryInfo di = new DirectoryInfo(path);
					DirectoryInfo[] dis = di.GetDirectories();
					foreach(DirectoryInfo dit in dis)
						if(!dit.Attributes.HasFlag(FileAttributes.System))
						{
							CurrentLoadOperation.CurrentFile = dit;
							if(asyncResponse != null)
								asyncResponse(CurrentLoadOperation, WbfsError.None, 0);
						}
				}
				catch(Exception ex)
				{
					MessageBox.Show(ex.Message, "WbfsSync", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}
			}
			else
			{
				WbfsDevice disk = drive as WbfsDevice;
				// On a WBFS drive the entries come from the disc table, not from the file system.
				paths = new WbfsPath(disk.Name, disk.GetFileNames());
			}

			// Load every known format indexed by the device
			WbfsFileInfo[] knownFormats = WbfsSearch.GetIndexed(paths);
			foreach(WbfsFileInfo kf in knownFormats)
				if(!kf.IsTemporary)
				{
					CurrentLoadOperation.CurrentFile = kf;
					if(asyncResponse != null)
						asyncResponse(CurrentLoadOperation, WbfsError.None, 0);
				}

			// Count formats to determine if we need to spawn a thread to read headers in disk
			int loadCounter = 0;
			// On a WBFS drive every non-null entry needs its header read. Elsewhere only files of
			// a known format do.
			if(drive.IsWbfs)
			{
				foreach(string fileName in paths.Files)
					if(fileName != null)
						loadCounter++;
			}
			else
				loadCounter = WbfsLoader.CountKnownFormats(paths.Files);

			// Load as foreign
			if(loadCounter == 0)
			{
				// With nothing to load, every non-null entry is reported as a plain file in this
				// call, and no thread is started.
				for(int i = 0; i < paths.Count; i++)
					if(paths.Files[i] != null)
					{
						CurrentLoadOperation.CurrentFile = new FileInfo(paths[i]);
						if(!CurrentLoadOperation.CurrentFile.Attributes.HasFlag(FileAttributes.System))
							if(asyncResponse != null)
								asyncResponse(CurrentLoadOperation, WbfsError.None, 0);
					}
				CurrentLoadOperation = null; // Last because of events triggered by asyncResponse
			}
			else
			{
				// Load in thread
				CurrentLoadOperation.Directory = paths;
				// The worker steps once per index, including null entries, so the step count
				// matches the total.
				CurrentLoadOperation.TotalCount = paths.Count;
				CurrentLoadOperation.StepCompleted += asyncResponse;
				CurrentLoadOperation.Completed += asyncResponse;
				// The field stays set while the thread runs, so a later load or StopLoadingFolder
				// can cancel it.
				Threads.LaunchOperation(CurrentLoadOperation, LoadFolderAsync);
			}
		}

		/// <summary>
		/// Begin loading libraries
		/// </summary>
		/// <param name="asyncResponse">Response function</param>
		public static void BeginLoadingLibraries(OperationDelegate asyncResponse)
		{
			// Stop any previous load operation
			if(CurrentLoadOperation != null)
				CurrentLoadOperation.Cancel();
			CurrentLoadOperation = new FolderOperation("Load", OperationType.Load);
			CurrentLoadOperation.CurrentCount = 1;
			CurrentLoadOperation.TotalCount = 1;
			CurrentLoadOperation.Current = 0;
			CurrentLoadOperation.Total = 0;

			// Load library paths
			WbfsPath paths;
			WbfsFileInfo[] knownFormats;
			int loadCounter = 0, stepCounter = 0;
			foreach(string l in Config.Libraries)
			{
				try
				{
					// If any library fails, an error is shown and the method returns before any
					// thread is started.
					paths = new WbfsPath(l);
					stepCounter += paths.Count;

					// Load library directory
					DirectoryInfo di = new DirectoryInfo(l);
					if(di.Attributes.HasFlag(FileAttributes.System))
						continue;
					CurrentLoadOperation.CurrentFile = di;
					if(asyncResponse != null)
						asyncResponse(CurrentLoadOperation, WbfsError.None, 0);

					// Load every known format indexed by the device
					knownFormats = WbfsSearch.GetIndexed(paths);
					foreach(WbfsFileInfo kf in knownFormats)
						if(!kf.IsTemporary)
						{
							CurrentLoadOperation.CurrentFile = kf;
							if(asyncResponse != null)
								asyncResponse(CurrentLoadOperation, WbfsError.None, 0);
						}

					// Count formats to determine if we need to spawn a thread to read headers in disk
					loadCounter += WbfsLoader.CountKnownFormats(paths.Files);
				}
				catch(Exception ex)
				{
					MessageBox.Show(ex.Message, "WbfsSync", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}
			}
			if(loadCounter > 0)
			{
				// Load in thread
				CurrentLoadOperation.Directory = null;
				// The worker steps once per index of every library, including null entries, so the
				// total is the sum of their counts.
				CurrentLoadOperation.TotalCount = stepCounter;
				CurrentLoadOperation.StepCompleted += asyncResponse;
				CurrentLoadOperation.Completed += asyncResponse;
				Threads.LaunchOperation(CurrentLoadOperation, LoadLibrariesAsync);
			}
		}

		/// <summary>
		/// Immediately load computer
		/// </summary>
		/// <param name="asyncResponse">Response function</param>
		public static void LoadComputer(OperationDelegate asyncResponse)
		{
			// Stop any previous load operation
			if(CurrentLoadOperation != null)
				CurrentLoadOperation.Cancel();
			CurrentLoadOperation = new FolderOperation("Load", OperationType.Load);
			CurrentLoadOperation.CurrentCount = 1;
			CurrentLoadOperation.TotalCount = 1;
			CurrentLoadOperation.Current = 0;
			CurrentLoadOperation.Total = 0;

			// Every drive letter from A to Z is probed. Letters that fail GetDrive are skipped
			// without a message.
			for(char i = 'A'; i <= 'Z'; i++)
			{
				WbfsDriveInfo di;
				if(WbfsDriveInfo.GetDrive(i + ":\\", out di) == WbfsError.None)
				{
					CurrentLoadOperation.CurrentFile = di;
					if(asyncResponse != null)
						asyncResponse(CurrentLoadOperation, WbfsError.None, 0);
				}
			}
			CurrentLoadOperation = null;
		}

		/// <summary>
		/// Stops loading a folder
		/// </summary>
		public static void StopLoadingFolder()
		{
			if(CurrentLoadOperation != null)
				CurrentLoadOperation.Cancel();
			CurrentLoadOperation = null;
		}

		/// <summary>
		/// Load a folder asynchronously
		/// </summary>
		/// <param name="o">State</param>
		private static void LoadFolderAsync(object o)
		{
			FolderOperation op = o as FolderOperation;
			// The first pass reads the headers. The pause flag is polled every 10 ms, and cancel
			// returns before the second pass.
			for(int i = 0; i < op.Directory.Files.Length; i++)
			{
				// Execute pause and stop contitions
				while(op.IsPaused)
					System.Threading.Thread.Sleep(10);
				if(op.IsCanceled)
					return;

				// Process and increase step
				WbfsError rc = WbfsError.None;
				WbfsFileInfo info = null;
				if(op.Directory.Files[i] != null)
				{
					rc = WbfsLoader.LoadFile(op.Directory, op.Directory[i], out info);
					// Unknown or incomplete files are not reported as errors. Every other failure
					// is shown, and the loop continues.
					if(rc != WbfsError.None && rc != WbfsError.FormatNotFound
						&& rc != WbfsError.IncompleteData)	// Unknown format
						MessageBox.Show(string.Format("Failed to load file {0}, error {1}", op.Directory.Files[i], rc),
							"WbfsSync", MessageBoxButton.OK, MessageBoxImage.Error);
				}
				op.CurrentFile = info;
				op.Step(1, WbfsError.None);
			}

			// The second pass reports each non-null entry as a plain file. Total is reset for each
			// entry, so each step counts as a single-item progress.
			op.TotalCount = 1;
			for(int i = 0; i < op.Directory.Files.Length; i++)
				if(op.Directory.Files[i] != null)
				{
					op.Total = 0;
					op.CurrentFile = new FileInfo(op.Directory[i]);
					if(!op.CurrentFile.Attributes.HasFlag(FileAttributes.System))
						op.Step(1, WbfsError.None);
				}
		}

		/// <summary>
		/// Load libraries asynchronously
		/// </summary>
		/// <param name="o">State</param>
		private static void LoadLibrariesAsync(object o)
		{
			FolderOperation op = o as FolderOperation;
			foreach(string l in Config.Libraries)
			{
				// Load library path
				WbfsPath paths;
				// A library that fails to open is reported and skipped, and the other libraries
				// are still loaded.
				try { paths = new WbfsPath(l); WbfsSearch.GetIndexed(paths); }
				catch(Exception ex)
				{
					MessageBox.Show(ex.Message, "WbfsSync", MessageBoxButton.OK, MessageBoxImage.Error);
					continue;
				}

				// Load format files
				for(int i = 0; i < paths.Files.Length; i++)
				{
					// Execute pause and stop contitions
					while(op.IsPaused)
						System.Threading.Thread.Sleep(10);
					if(op.IsCanceled)
						return;

					// Process and increase step
					WbfsError rc = WbfsError.None;
					WbfsFileInfo info = null;
					if(paths.Files[i] != null)
					{
						rc = WbfsLoader.LoadFile(paths, paths[i], out info);
						if(rc != WbfsError.None && rc != WbfsError.FormatNotFound
							&& rc != WbfsError.IncompleteData)	// Unknown format
							MessageBox.Show(string.Format("Failed to load file {0}, error {1}", paths.Files[i], rc),
								"WbfsSync", MessageBoxButton.OK, MessageBoxImage.Error);
					}
					op.CurrentFile = info;
					op.Step(1, WbfsError.None);
				}
			}
		}

		#endregion

		#region Copy - Move

		/// <summary>
		/// Begin to copy files to a destination with options
		/// </summary>
		/// <param name="files">Files</param>
		/// <param name="destination">Destination</param>
		/// <param name="format">Format</param>
		/// <param name="move">True to move, false to copy</param>
		/// <param name="asyncResponse">Operation step response</param>
		public static void BeginCopy(WbfsFileInfo[] files, string destination, WbfsFormat format,
			bool move, OperationDelegate asyncResponse)
		{
			// Create structure
			FileOperation op = new FileOperation(move ? "Move" : "Copy", move ? OperationType.Move : OperationType.Copy,
				files, destination, format);
			op.Dialog = new DialogCopyFiles();
			// The dialog is owned by the first application window and centered on it.
			op.Dialog.Owner = Application.Current.Windows[0];
			op.Dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			if(asyncResponse != null)
				op.StepCompleted += asyncResponse;
			// Progress is whole items plus the fraction of the current one. For example, Total 2,
			// Current 50 and CurrentCount 101 show 2.495 of TotalCount.
			op.StepUpdated += delegate(Operation sender, WbfsError error, int idx)
				{
					op.Dialog.BeginSetProgress(op.TotalCount, op.Total + (double)op.Current / op.CurrentCount);
				};
			// The button only flags the operation. The worker stops when it next checks
			// IsCanceled.
			op.Dialog.CancelButton.Click += delegate(object sender, RoutedEventArgs e)
				{
					if(op != null)
						op.Cancel();
				};

			// Launch operation
			Threads.LaunchOperation(op, CopyAsync);
		}

		/// <summary>
		/// Begin to delete files
		/// </summary>
		/// <param name="files">Files</param>
		/// <param name="asyncResponse">Operation step response</param>
		public static void BeginDelete(WbfsFileInfo[] files, OperationDelegate asyncResponse)
		{
			// Create structure
			FileOperation op = new FileOperation("Delete", OperationType.Delete, files, null, null);
			op.Dialog = new DialogCopyFiles();
			op.Dialog.Owner = Application.Current.Windows[0];
			op.Dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			if(asyncResponse != null)
				op.Completed += asyncResponse;
			op.StepUpdated += delegate(Operation sender, WbfsError error, int idx)
				{
					op.Dialog.BeginSetProgress(op.TotalCount, op.Total + (double)op.Current / op.CurrentCount);
				};
			op.Dialog.CancelButton.Click += delegate(object sender, RoutedEventArgs e)
				{
					if(op != null)
						op.Cancel();
				};

			// Launch operation
			Threads.LaunchOperation(op, DeleteAsync);
		}

		/// <summary>
		/// Copy files
		/// </summary>
		/// <param name="o">State</param>
		private static void CopyAsync(object o)
		{
			// Prepare format operations
			FileOperation op = o as FileOperation;
			// dest and exists are indexed in step with Source.
			WbfsFileInfo[] dest = new WbfsFileInfo[op.Source.Length];
			bool[] exists = new bool[op.Source.Length];
			int existsCount = 0;

			// Calculate totals
			op.Total = 0;
			op.TotalCount = op.Source.Length;
			op.Dialog.BeginSetProgress(op.TotalCount, 0);
			op.Dialog.BeginSetBasicInfo("Calculating...", string.Empty, string.Empty, string.Empty, string.Empty);
			op.Dialog.BeginShow();
			WbfsError rc;
			long totalSize = 0;
			WbfsDriveInfo driveInfo;
			if((rc = WbfsDriveInfo.GetDrive(op.Destination, out driveInfo)) != WbfsError.None)
			{
				// Every error path passes -2 to the dialog before showing its message. A pause
				// passes -1.
				op.Dialog.BeginSetProgress(-2, 0);
				MessageBox.Show(string.Format("Can't access destination, error {0}", (int)rc),
					"WbfsSync", MessageBoxButton.OK, MessageBoxImage.Error);
			}
			else
			{
				// Get output file names
				for(int i = 0; i < op.Source.Length; i++)
				{
					string sourceExt;
					// With no target format, a WBFS drive gets no extension, a FAT WBFS drive or a
					// WbfsPWbfsFormat source gets the configured default, and anything else keeps
					// its own extension.
					if(op.Format == null) // Keep source files' formats
					{
						if(driveInfo.IsWbfs)
							sourceExt = string.Empty;
						else if(driveInfo.IsFatWbfs)
							sourceExt = Config.DefaultFatWbfsExt;
						else if(op.Source[i].Format is WbfsPWbfsFormat)
							sourceExt = Config.DefaultPcExt;
						else
							sourceExt = op.Source[i].Format.Extension;
					}
					else // Convert to target format
						sourceExt = op.Format.Extension;
					// For example, Code "ABCD", Name "Game" and ".iso" give "[ABCD] Game.iso".
					string destName = string.Format("[{0}] {1}{2}",
						op.Source[i].Code, op.Source[i].Name, sourceExt);

					// Temporary files are made for all sources before any copy, so the total size
					// and name clashes are known up front.
					if((rc = WbfsLoader.CreateTemporaryFile(op.Destination, destName, op.Source[i], out dest[i])) != WbfsError.None)
					{
						op.Dialog.BeginSetProgress(-2, 0);
						MessageBox.Show(string.Format("Failed to create format, error {0}", (int)rc),
							"WbfsSync", MessageBoxButton.OK, MessageBoxImage.Error);
					}
					else
					{
						// Check conditions for valid copy
						totalSize += dest[i].Size;
						if(driveInfo.IsWbfs)
						{
							// Check if the file exists in WBFS drive
							WbfsDevice disk = driveInfo as WbfsDevice;
							// On a WBFS disk a clash is found by the first file name in the disc
							// table. On other drives it is any of the output names already in the
							// folder.
							if(disk.GetDiscIndex(dest[i].FileNames.Files[0]) >= 0)
							{
								exists[i] = true;
								existsCount++;
							}
						}
						else
						{
							// Check if the file exists in FAT drive
							WbfsPath destPath = new WbfsPath(op.Destination);
							if(dest[i].FileNames.ContainsAnyFileName(destPath.Files))
							{
								exists[i] = true;
								existsCount++;
							}
						}
					}
				}

				// Return if destination drive doesn't have free space
				if(totalSize > driveInfo.Free)
				{
					op.Dialog.BeginSetProgress(-2, 0);
					MessageBox.Show(string.Format("Disk full, error {0}", (int)rc),
						"WbfsSync", MessageBoxButton.OK, MessageBoxImage.Error);
				}
				else
				{
					// Copy files
					for(int cm = 0; cm < op.Source.Length; cm++)
					{
						// Check operation conditions
						if(op.IsPaused)
						{
							op.Dialog.BeginSetProgress(-1, 0);
							while(op.IsPaused) // Pause
								System.Threading.Thread.Sleep(10);
						}
						if(op.IsCanceled)
						{
							op.Step(-1, WbfsError.Cancel);
							break;
						}
						// An existing output is skipped but still closes out its item, so the
						// total count is reached.
						if(exists[cm])
							// Did not copy because the file exists in destination
							op.Step(-1, WbfsError.Exists);
						else if(dest[cm] == null)
							// Did not copy because its temporary file could not be created
							op.Step(-1, WbfsError.Fail);
						else
						{
							// When the path has no directory part, the full path is shown instead.
							string source = Path.GetDirectoryName(op.Source[cm].FileNames.Path);
							if(source == string.Empty)
								source = op.Source[cm].FileNames.Path;
							string destination = Path.GetDirectoryName(op.Destination);
							if(destination == string.Empty)
								destination = op.Destination;
							op.Dialog.BeginSetBasicInfo(string.Format("Copying {0} {1} ({2})",
								op.TotalCount, op.TotalCount == 1 ? "item" : "items", Language.FormatSizeEbi(totalSize)),
								source, op.Source[cm].FileNames.Path, destination, op.Destination);
							rc = CopyFile(op, op.Source[cm], dest[cm]);
							// A canceled copy ends the batch and leaves the source of a move in
							// place, and so does a failed one.
							if(rc == WbfsError.Cancel)
								break;
							if(op.Type == OperationType.Move && rc == WbfsError.None)
								DeleteFile(op, op.Source[cm]);
						}
					}
				}
			}
			// The dialog is closed on every path, including errors.
			op.Dialog.BeginClose();
		}

		/// <summary>
		/// Copy a file
		/// </summary>
		/// <param name="op">Operation</param>
		/// <param name="src">Source</param>
		/// <param name="dest">Destination</param>
		/// <returns>Error code</returns>
		private static WbfsError CopyFile(FileOperation op, WbfsFileInfo src, WbfsFileInfo dest)
		{
			WbfsError rc = WbfsError.None;
			IntPtr buffer = IntPtr.Zero;
			WbfsStream source = null, destination = null;
			try
			{
				// Open format files
				rc = src.OpenRead(out source);
				if(rc != WbfsError.None)
				{
					op.Dialog.BeginSetProgress(-2, 0);
					MessageBox.Show(string.Format("Error {0}", (int)rc), "WbfsSync", MessageBoxButton.OK, MessageBoxImage.Error);
					return rc;
				}
				rc = dest.OpenWrite(out destination);
				if(rc != WbfsError.None)
				{
					op.Dialog.BeginSetProgress(-2, 0);
					MessageBox.Show(string.Format("Error {0}", (int)rc), "WbfsSync", MessageBoxButton.OK, MessageBoxImage.Error);
					return rc;
				}

				// Read usages
				WbfsUsage sourceUsage = WbfsHelper.CreateWbfsUsage(src.SectorSize, src.WiiSectorUsage);
				// Both maps come from the source's used Wii sectors, each expressed at its own
				// side's sector size.
				WbfsUsage destinationUsage = WbfsHelper.CreateWbfsUsage(dest.SectorSize, src.WiiSectorUsage);

				// Allocate buffer
				int bufferCount = src.SectorSize > dest.SectorSize ? src.SectorSize : dest.SectorSize;
				buffer = Marshal.AllocHGlobal(bufferCount);
				// This is a zero-filled block used in place of unallocated source sectors.
				byte[] nullSector = new byte[bufferCount];

				// Copy sectors
				op.CurrentCount = destinationUsage.CountOnes() + 1;
				// This gives about one notification per 1% of used sectors. It is 0 below 100 used
				// sectors.
				op.CurrentNotifyStep = destinationUsage.CountOnes() / 100;
				// rs counts source sectors and ws counts destination sectors. They advance at
				// their own sector sizes.
				for(int rs = 0, ws = 0; ws < destinationUsage.Count; )
				{
					// Check operation conditions
					if(op.IsPaused)
					{
						op.Dialog.BeginSetProgress(-1, 0);
						while(op.IsPaused) // Pause
							System.Threading.Thread.Sleep(10);
					}
					if(op.IsCanceled)
					{
						// Close source file and consolidate destination to update to current entry
						source.Close();
						// On cancel, the data written so far is consolidated with false rather
						// than true.
						dest.Consolidate(false);

						// Cancel operation
						op.Step(-1, WbfsError.Cancel);
						return WbfsError.Cancel;
					}

					// Read block from source, if the block is unallocated copy a null one
					for(int bc = 0; bc != bufferCount; bc += src.SectorSize)
					{
						if(sourceUsage[rs])
							source.ReadSector(rs, buffer, bc);
						else
							Marshal.Copy(nullSector, 0, buffer + bc, source.SectorSize);
						rs++;
					}

					// Write block to destination
					for(int wc = 0; wc != bufferCount; wc += dest.SectorSize)
					{
						// Only used destination sectors are written and counted. Unused ones go
						// through WriteEmptyBlock without advancing progress.
						if(destinationUsage[ws])
						{
							destination.WriteSector(ws, buffer, wc);
							op.Step(1, WbfsError.None); // Increase step
						}
						else
							destination.WriteEmptyBlock(dest.SectorSize);
						ws++;
					}
				}
				source.Close(); // Free format so it can be updated after consolidation

				// Consolidate new entries
				rc = dest.Consolidate(true);
				if(rc != WbfsError.None)
				{
					op.Dialog.BeginSetProgress(-2, 0);
					MessageBox.Show(string.Format("Consolidation fail, error {0}.\nProbably a bug in a format module, this is a critical error,\nplease contact the developer", (int)rc), "WbfsSync", MessageBoxButton.OK, MessageBoxImage.Error);
				}
				op.Step(-1, WbfsError.None); // Increase step
			}
			catch(WbfsIOException ex)
			{
				rc = WbfsError.Fail;
				op.Dialog.BeginSetProgress(-2, 0);
				MessageBox.Show(string.Format("Error {0}", ex.NativeError), "WbfsSync", MessageBoxButton.OK, MessageBoxImage.Error);
			}
			catch(Exception ex)
			{
				rc = WbfsError.Fail;
				op.Dialog.BeginSetProgress(-2, 0);
				MessageBox.Show(ex.Message, "WbfsSync", MessageBoxButton.OK, MessageBoxImage.Error);
			}
			finally
			{
				// The unmanaged buffer is freed and the streams are closed on every path, including
				// exceptions; closing a stream twice does nothing.
				if(buffer != IntPtr.Zero)
					Marshal.FreeHGlobal(buffer);
				if(source != null)
					source.Close();
				if(destination != null)
					destination.Close();
			}
			return rc;
		}

		/// <summary>
		/// Delete files
		/// </summary>
		/// <param name="o">State</param>
		private static void DeleteAsync(object o)
		{
			// Calculate totals
			FileOperation op = o as FileOperation;
			op.Total = 0;
			op.TotalCount = op.Source.Length;
			op.Dialog.BeginSetProgress(op.TotalCount, 0);
			op.Dialog.BeginSetBasicInfo("Calculating...", string.Empty, string.Empty, string.Empty, string.Empty);
			op.Dialog.BeginShow();

			// Delete as many files as selected
			for(int cm = 0; cm < op.Source.Length; cm++)
			{
				// Check operation conditions
				op.CurrentCount = 1;
				op.Current = 0;
				if(op.IsPaused)
				{
					op.Dialog.BeginSetProgress(-1, 0);
					while(op.IsPaused) // Pause
						System.Threading.Thread.Sleep(10);
				}
				if(op.IsCanceled)
				{
					op.Step(-1, WbfsError.Cancel);
					break;
				}

				// Update dialog
				string source = Path.GetDirectoryName(op.Source[cm].FileNames.Path);
				if(source == string.Empty)
					source = op.Source[cm].FileNames.Path;
				op.Dialog.BeginSetBasicInfo(string.Format("Deleting {0} {1}",
					op.TotalCount, op.TotalCount == 1 ? "item" : "items"), source, op.Source[cm].FileNames.Path, "Trash", string.Empty);

				// Delete file from drive
				DeleteFile(op, op.Source[cm]);
				op.Step(-1, WbfsError.None);
			}
			op.Dialog.BeginClose();
		}

		/// <summary>
		/// Delete a file from a drive
		/// </summary>
		/// <param name="op">Operation</param>
		/// <param name="src">Source</param>
		private static void DeleteFile(FileOperation op, WbfsFileInfo src)
		{
			if(src.Drive.IsWbfs)
			{
				// Get disk
				WbfsDevice disk = src.Drive as WbfsDevice;
				// The disc table is changed only under a lock on the disk object.
				lock(disk)
				{
					// Check exists
					int discIndex = disk.GetDiscIndex(src.FileNames[0]);
					if(discIndex < 0)
					{
						op.Dialog.BeginSetProgress(-2, 0);
						MessageBox.Show("File not found in disk", "WbfsSync", MessageBoxButton.OK, MessageBoxImage.Error);
					}
					else
					{
						// Get sector table
						ushort[] fileSectors;
						// The sector table is read while the slot still exists. The sectors are
						// then freed before the slot, and the disk is updated last.
						WbfsError rc = disk.GetDiscSectorTable(out fileSectors, discIndex);
						if(rc != WbfsError.None)
						{
							op.Dialog.BeginSetProgress(-2, 0);
							MessageBox.Show(string.Format("Can't access file table, error {0}", (int)rc),
								"WbfsSync", MessageBoxButton.OK, MessageBoxImage.Error);
						}
						else
						{
							// Free sectors used by the file
							disk.FreeSectors(fileSectors);

							// Delete disc info
							disk.FreeDiscSlot(discIndex);

							// Update info
							disk.Update();
							src.Update();
						}
					}
				}
			}
			else
			{
				bool canceled = false;
				// Each file of the image is deleted in turn. On failure, Yes retries the same
				// file, No skips it, and Cancel stops the remaining files.
				for(int i = 0; i < src.FileNames.Count && !canceled; i++)
				{
					string fileName = src.FileNames[i];
					if(!Native.DeleteFile(fileName))
					{
						int win32Error = Marshal.GetLastWin32Error();

						// Ask until error dissapears
						switch(MessageBox.Show(Language.GetErrorString(win32Error) + "\nRetry?", "WbfsSync", MessageBoxButton.YesNoCancel))
						{
							case MessageBoxResult.Cancel:
								canceled = true; // Get out
								break;
							case MessageBoxResult.Yes:
								i--; // Retry
								break;
						}
					}
				}
			}
			// This runs for both drive kinds, so the WBFS path updates the source twice.
			src.Update(); // Update source file info
		}

		#endregion
	}
}
