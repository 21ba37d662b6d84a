using System;
using System.Diagnostics;
using System.Windows.Input;

namespace MvvmFoundation.Wpf
{
	/// <summary>
	/// A command whose sole purpose is to 
	/// relay its functionality to other
	/// objects by invoking delegates. The
	/// default return value for the CanExecute
	/// method is 'true'.
	/// </summary>
	public class RelayCommand<T> : ICommand  
	{
		readonly Action<T> _execute ;
		readonly Predicate<T> _canExecute ;

		/// <summary>
		/// Initializes a new instance of <see cref="RelayCommand{T}"/> that can always execute.
		/// </summary>
		/// <param name="execute">The execution logic.</param>
		/// <exception cref="ArgumentNullException">If the execute argument is null.</exception>
		public RelayCommand( Action<T> execute)
			: this( execute, null )
		{
		}

		/// <summary>
		/// Initializes a new instance of <see cref="RelayCommand{T}"/>.
		/// </summary>
		/// <param name="execute">The execution logic.</param>
		/// <param name="canExecute">The execution status logic.</param>
		public RelayCommand( Action<T> execute, Predicate<T> canExecute )
		{
			// execute is required. canExecute may be null, which means the command is always
			// enabled.
			if( execute == null )
				throw new ArgumentNullException( "execute" );

			_execute = execute;
			_canExecute = canExecute;
		}

		[DebuggerStepThrough]
		public bool CanExecute( object parameter )
		{
			// The parameter is cast to T, so a binding parameter of another type throws here. A
			// null parameter with a value-type T also throws.
			return _canExecute == null ? true : _canExecute((T)parameter );
		}

		public event EventHandler CanExecuteChanged
		{
			// The command subscribes to RequerySuggested only when it has a predicate. Commands
			// without one always return true, so they never need re-querying.
			add { if (_canExecute != null) CommandManager.RequerySuggested += value; }
			remove { if (_canExecute != null) CommandManager.RequerySuggested -= value; }
		}

		public void Execute( object parameter )
		{
			// The same cast rule as CanExecute applies: the parameter must be a T or null.
			_execute( (T)parameter);
		}
	}

    /// <summary>
    /// This is the parameterless variant. The command parameter from the binding is ignored in both
    /// CanExecute and Execute.
    /// </summary>
    public class RelayCommand : ICommand
    {
        readonly Action _execute;
        readonly Func<bool> _canExecute;

        /// <summary>
        /// Initializes a new instance of <see cref="RelayCommand"/> that can always execute.
        /// </summary>
        /// <param name="execute">The execution logic.</param>
        /// <exception cref="ArgumentNullException">If the execute argument is null.</exception>
        public RelayCommand(Action execute)
            : this(execute, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="RelayCommand"/>.
        /// </summary>
        /// <param name="execute">The execution logic.</param>
        /// <param name="canExecute">The execution status logic.</param>
        public RelayCommand(Action execute, Func<bool> canExecute)
        {
            if (execute == null)
                throw new ArgumentNullException("execute");

            _execute = execute;
            _canExecute = canExecute;
        }

        [DebuggerStepThrough]
        public bool CanExecute(object parameter)
        {
            return _canExecute == null ? true : _canExecute();
        }

        public event EventHandler CanExecuteChanged
        {
            add { if (_canExecute != null) CommandManager.RequerySuggested += value; }
            remove { if (_canExecute != null) CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            // The parameter is ignored, so a CommandParameter set in XAML has no effect on this
            // command.
            _execute();
        }
    }
}
