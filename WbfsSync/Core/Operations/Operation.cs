using System;
using System.IO;
using WBFSe3.IO;

namespace WbfsSync.Core.Operations
{
	/// <summary>
	/// Operation event: element is the index of the item it concerns, or -1 when none does
	/// </summary>
	public delegate void OperationDelegate(Operation sender, WbfsError error, int element);

	/// <summary>
	/// Kind of operation
	/// </summary>
	public enum OperationType { Load, Copy, Move, Delete }

	/// <summary>
	/// Operation run by a worker thread: Total of TotalCount items are done, and the current item
	/// has Current of CurrentCount units done. The events are raised on the worker thread.
	/// </summary>
	public class Operation
	{
		public string Name;
		public OperationType Type;

		public int CurrentCount = 1;
		public int Current;
		public int TotalCount;
		public int Total;

		/// <summary>
		/// Units between two StepUpdated events; 0 or 1 raises one per unit
		/// </summary>
		public int CurrentNotifyStep;

		private volatile bool paused;
		private volatile bool canceled;

		/// <summary>
		/// Progress of the current item, raised every CurrentNotifyStep units and when an item ends
		/// </summary>
		public event OperationDelegate StepUpdated;

		/// <summary>
		/// An item ended; element is its index
		/// </summary>
		public event OperationDelegate StepCompleted;

		/// <summary>
		/// The last item ended, or an item ended after Cancel
		/// </summary>
		public event OperationDelegate Completed;

		/// <summary>
		/// Construct with
		/// </summary>
		/// <param name="name">Name</param>
		/// <param name="type">Type</param>
		public Operation(string name, OperationType type)
		{
			Name = name;
			Type = type;
		}

		/// <summary>
		/// The worker waits while this is set
		/// </summary>
		public bool IsPaused
		{
			get { return paused; }
			set { paused = value; }
		}

		/// <summary>
		/// The worker stops at its next check once this is set
		/// </summary>
		public bool IsCanceled
		{
			get { return canceled; }
		}

		public void Cancel()
		{
			canceled = true;
		}

		/// <summary>
		/// Advances the current item by n units; it ends when Current reaches CurrentCount, or at
		/// once when n is negative. Units stepped after Cancel are dropped, so a stopped load adds
		/// nothing late.
		/// </summary>
		/// <param name="n">Units done, or -1 to end the current item</param>
		/// <param name="e">Result passed to the events</param>
		public void Step(int n, WbfsError e)
		{
			if(n >= 0 && canceled)
				return;

			bool ended = n < 0 || (Current += n) >= CurrentCount;
			if(ended)
			{
				Current = 0;
				Total++;
			}

			if((ended || CurrentNotifyStep <= 1 || Current % CurrentNotifyStep == 0) && StepUpdated != null)
				StepUpdated(this, e, Total);

			if(!ended)
				return;
			if(StepCompleted != null)
				StepCompleted(this, e, Total - 1);
			if((Total >= TotalCount || canceled) && Completed != null)
				Completed(this, e, -1);
		}
	}

	/// <summary>
	/// Load of a folder: each item is reported through CurrentFile
	/// </summary>
	public class FolderOperation : Operation
	{
		/// <summary>
		/// The item just loaded: a DirectoryInfo, FileInfo, WbfsFileInfo or WbfsDriveInfo
		/// </summary>
		public FileSystemInfo CurrentFile;

		/// <summary>
		/// The names of the folder being loaded
		/// </summary>
		public WbfsPath Directory;

		public FolderOperation(string name, OperationType type)
			: base(name, type)
		{
		}
	}
}
