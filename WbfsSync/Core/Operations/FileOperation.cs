using System;
using System.Collections.Generic;
using WBFSe3.Formats;
using WBFSe3.IO;
using WbfsSync.Dialogs;

namespace WbfsSync.Core.Operations
{
	/// <summary>
	/// File operation
	/// </summary>
	public class FileOperation : Operation
	{
		/// <summary>
		/// Source files
		/// </summary>
		public WbfsFileInfo[] Source;

		/// <summary>
		/// Destination directory
		/// </summary>
		public string Destination;

		/// <summary>
		/// Output format (optional)
		/// </summary>
		public WbfsFormat Format;

		/// <summary>
		/// Dialog
		/// </summary>
		public DialogCopyFiles Dialog;

		/// <summary>
		/// Construct with
		/// </summary>
		/// <param name="name">Name</param>
		/// <param name="type">Type</param>
		/// <param name="files">Files</param>
		/// <param name="destination">Destination</param>
		/// <param name="format">Output format</param>
		public FileOperation(string name, OperationType type, WbfsFileInfo[] files, string destination, WbfsFormat format)
			: base(name, type)
		{
			Format = format;
			Destination = destination;
			// Source is a new array, so changing the caller's array later does not alter the
			// running operation. The file info objects themselves are shared. Destination and
			// Format may be null, as they are for delete.
			Source = new WbfsFileInfo[files.Length];
			files.CopyTo(Source, 0);
		}
	}
}
