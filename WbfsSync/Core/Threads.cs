using System.Threading;
using WbfsSync.Core.Operations;

namespace WbfsSync.Core {
	/// <summary>
	/// Starts the worker threads of the operations.
	/// </summary>
	public static class Threads {
		/// <summary>
		/// Runs the worker on a background thread, with the operation as its state, so an open
		/// operation does not keep the program alive.
		/// </summary>
		public static void LaunchOperation(Operation op, ParameterizedThreadStart worker) {
			Thread thread = new Thread(worker);
			thread.IsBackground = true;
			thread.Name = op.Name;
			thread.Start(op);
		}
	}
}
