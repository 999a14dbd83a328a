using System;
using System.Windows.Forms;

namespace O365Comm.Utilities
{
	/// <summary>
	/// Wrap an hWnd into a IWin32Window
	/// </summary>
	public class Win32Window : IWin32Window
	{
		/// <summary>
		/// The window or control handle.
		/// </summary>
		private IntPtr _hwnd;

		/// <summary>
		/// Constructs a new instance of the Win32Window class
		/// </summary>
		/// <param name="handle">An hWnd for native Windows controls and dialogs</param>
		public Win32Window(IntPtr handle)
		{
			// The handle is only stored; this class neither owns nor frees it.
			_hwnd = handle;
		}

		/// <summary>
		/// Returns the handle for this window.
		/// </summary>
		public IntPtr Handle { get { return _hwnd; } }
	}
}
