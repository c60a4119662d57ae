/*
 * P/Invoke declarations that expose the functions of the native osuplib9.dll firmware update
 * library as static methods. No wrapping or error handling is added, so callers receive the raw
 * int results. With no CharSet or calling convention given, strings go to the library as ANSI and
 * calls use the platform default convention.
 */
using System;
namespace TorveTia
{
	/// <summary>
	/// osuplib9.dll のインポート定義
	/// </summary>
	internal class Osuplib9
	{
		[System.Runtime.InteropServices.DllImport("osuplib9.dll")]
		public static extern void osupd_InitializeModule();
 
		[System.Runtime.InteropServices.DllImport("osuplib9.dll")]
		public static extern int osupd_SetInterface(int portnum, int speed, int transferif);

		/// <summary>
		/// The handle is passed by value, and isIgnoreTime is marshalled by default as a 4-byte
		/// Win32 BOOL.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("osuplib9.dll")]
		public static extern int osupd_SetParameter([System.Runtime.InteropServices.In] IntPtr handle, int updatemode, bool isIgnoreTime);

		/// <summary>
		/// The path is marshalled as ANSI, so characters outside the system code page cannot reach
		/// the library intact.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("osuplib9.dll")]
		public static extern int osupd_LoadUpdateFile(string UPDATEFILE);

		[System.Runtime.InteropServices.DllImport("osuplib9.dll")]
		public static extern int osupd_GetStatus();

		[System.Runtime.InteropServices.DllImport("osuplib9.dll")]
		public static extern int osupd_GetFileStatus();

		[System.Runtime.InteropServices.DllImport("osuplib9.dll")]
		public static extern int osupd_Abort();

		[System.Runtime.InteropServices.DllImport("osuplib9.dll")]
		public static extern int osupd_ExecuteUpdate();

		[System.Runtime.InteropServices.DllImport("osuplib9.dll")]
		public static extern int osupd_SelectChip(int csno);

		[System.Runtime.InteropServices.DllImport("osuplib9.dll")]
		public static extern int osupd_FinalizeModule();
	}
}
