using System;
using System.Windows.Input;

namespace L200XDesktopUI.Helpers
{
	/// <summary>
	/// Wraps an execute delegate and an optional can-execute predicate for WPF command bindings.
	/// The one-argument constructor always allows execution.
	/// </summary>
	public class RelayCommand : ICommand
	{
		/// <summary>
		/// Executes when the associated item is executed
		/// </summary>
		readonly Action<object> ExecuteAction;

		/// <summary>
		/// Tests whether the associated item is allowed to execute
		/// </summary>
		readonly Predicate<object> CanExecuteAction;

		/// <inheritdoc />
		/// <summary>
		/// Gets whether the command can execute
		/// </summary>
		/// <param name="parameter"></param>
		/// <returns></returns>
		public bool CanExecute(object parameter) => CanExecuteAction(parameter);

		/// <inheritdoc />
		/// <summary>
		/// Creates a new instance of a <c>RelayCommand</c> object
		/// </summary>
		/// <param name="execute">The action to execute</param>
		public RelayCommand(Action<object> execute) : this(execute, _ => true) { }

		/// <summary>
		/// Creates a new instance of a <c>RelayCommand</c> object
		/// </summary>
		/// <param name="action">The action to execute</param>
		/// <param name="canExecute">Whether the command can be executed</param>
		public RelayCommand(Action<object> action, Predicate<object> canExecute)
		{
			// Both delegates are invoked without null checks, so callers must supply non-null
			// ones.
			ExecuteAction = action;
			CanExecuteAction = canExecute;
		}

		/// <inheritdoc />
		/// <summary>
		/// Executes the command
		/// </summary>
		/// <param name="parameter">The parameter</param>
		public void Execute(object parameter) => ExecuteAction(parameter);

		/// <summary>
		/// Subscribe to the can executed and executed events
		/// </summary>
		public event EventHandler CanExecuteChanged 
		{
			// Forwarding to CommandManager.RequerySuggested lets WPF re-query CanExecute on input
			// and focus changes without a manual raise.
			add => CommandManager.RequerySuggested += value;
			remove => CommandManager.RequerySuggested -= value;
		}
	}
}
