using System;
using System.Windows.Forms;
using Matrox;

namespace Updater
{
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
            // Runs before any form is created, so files it acts on are prepared before the UI
            // loads them.
            MatroxCommon.UnblockFiles();
            Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormUpdaterUI());
		}
	}
}
