/*
 * Exposes a command that hands its string parameter to the shell to open, such as a URL in the
 * default browser.
 */
using Sollaza.MacDrive.MainApp.Services;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Input;

namespace Sollaza.MacDrive.MainApp.Commands
{
	internal static class UrlCommands
	{
		public static readonly ICommand Open = new RelayCommand(parameter =>
		{
			// A null or non-string parameter trips the debug assertion and is otherwise ignored.
			string url = parameter as string;
			if(url != null)
			{
				try
				{
					Process.Start(url);
				}
				catch(Win32Exception)
				{
					// Ignore problems with edge and `URI:ms-settings:appsfeatures` resulting in error code -2147217396.
				}
			}
			else
				Debug.Assert(false, "Invalid type passed to OpenInBrowser command.");
		});
	}
}
