using System;

namespace Sollaza.MacDrive.MainApp.Services
{
	/// <summary>
	/// Carries the command line a later instance handed on, set once at construction.
	/// </summary>
	class CommandLineEventArgs : EventArgs
	{
		internal CommandLineEventArgs(string[] commandLineArgs)
		{
			CommandLineArgs = commandLineArgs;
		}

		public string[] CommandLineArgs { get; private set; }
	}
}
