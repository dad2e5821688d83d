using System;
using System.Windows.Forms;

namespace Updater
{
	static class Program
	{
		/// <summary>
		/// Opens the update window, which does its work once shown.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new FormUpdater());
		}
	}
}
