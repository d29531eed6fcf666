/*
 * Adapts delegates to WPF's ICommand: Execute calls the stored action, and CanExecute calls the
 * optional predicate, or answers true when none was given.
 */
using System;
using System.Windows.Input;

namespace Sollaza.MacDrive.MainApp.Commands
{
	class RelayCommand : ICommand
	{
		readonly Func<object, bool> _canExecuteCallback;
		readonly Action<object> _executeCallback;

		public RelayCommand(Action<object> executeCallback)
			: this(executeCallback, null)
		{ }

		/// <summary>
		/// canExecuteCallback may be null, but executeCallback must not be, since Execute calls it
		/// directly.
		/// </summary>
		public RelayCommand(Action<object> executeCallback, Func<object, bool> canExecuteCallback)
		{
			_executeCallback = executeCallback;
			_canExecuteCallback = canExecuteCallback;
		}

		public bool CanExecute(object parameter)
		{
			return _canExecuteCallback == null ? true : _canExecuteCallback(parameter);
		}

		public event EventHandler CanExecuteChanged;

		public void Execute(object parameter)
		{
			_executeCallback(parameter);
		}
	}
}
