/*
 * Starts the viewer only when no other process with this process name is running; otherwise Main
 * returns without showing anything.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace TorveTia
{
	internal static class Program
	{
		[STAThread]
		private static void Main()
		{
			if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length <= 1)
			{
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(defaultValue: false);
				Application.Run(new EducationalLibrary());
			}
		}
	}
}
