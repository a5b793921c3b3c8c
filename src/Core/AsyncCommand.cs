using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ElteRel.Core
{
    /// <summary>
    /// A command that awaits its work. The view model guards its own re-entry, so the command is
    /// always executable.
    /// </summary>
    public sealed class AsyncCommand : ICommand
    {
        private readonly Func<Task> _execute;

        public AsyncCommand(Func<Task> execute)
        {
            _execute = execute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object? parameter) => true;

        public async void Execute(object? parameter) => await _execute().ConfigureAwait(true);
    }
}
