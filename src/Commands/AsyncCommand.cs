/*
 * Adapts an async delegate to WPF's ICommand, with an optional predicate that decides whether the
 * command can run.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace GalvoFen.Commands
{
    /// <summary>
    /// Command chạy async: bọc một <see cref="Func{Task}"/> thành <see cref="ICommand"/>.
    /// </summary>
    public class AsyncCommand : ICommand
    {
        public event EventHandler? CanExecuteChanged;

        public Func<Task> ExecutedHandler { get; private set; }

        public Func<bool>? CanExecuteHandler { get; private set; }

        public AsyncCommand(Func<Task> executedHandler, Func<bool>? canExecuteHandler = null)
        {
            // A null delegate is rejected here, so Execute never needs to check it.
            ExecutedHandler = executedHandler ?? throw new ArgumentNullException(nameof(executedHandler));
            CanExecuteHandler = canExecuteHandler;
        }

        public Task Execute() => ExecutedHandler();

        /// <summary>
        /// Without a predicate, the command can always execute.
        /// </summary>
        public bool CanExecute() => CanExecuteHandler == null || CanExecuteHandler();

        /// <summary>
        /// Only this method raises CanExecuteChanged.
        /// </summary>
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        bool ICommand.CanExecute(object? parameter) => CanExecute();

        /// <summary>
        /// The parameter is ignored and the task is awaited in async void; callers needing
        /// completion or exceptions should call the public Execute, which returns the Task.
        /// </summary>
        async void ICommand.Execute(object? parameter) => await Execute();
    }
}
