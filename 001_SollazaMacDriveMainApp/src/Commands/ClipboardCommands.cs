/*
 * Exposes a command that copies its string parameter to the clipboard, and does nothing when the
 * parameter is null, empty or not a string.
 */
using Sollaza.MacDrive.MainApp.Services;
using System;
using System.Windows;
using System.Windows.Input;

namespace Sollaza.MacDrive.MainApp.Commands
{
    internal static class ClipboardCommands
    {
        public static readonly ICommand CopyFromParameter = new RelayCommand(parameter =>
        {
            if (String.IsNullOrEmpty(parameter as string))
                return;

			Clipboard.Clear();
			Clipboard.SetText(parameter.ToString());
		});
    }
}
