/*
 * Wraps delegates as WPF ICommand objects. Execute and CanExecute call the stored delegates, and a
 * missing canExecute means the command is always enabled. CanExecuteChanged subscriptions go
 * straight to CommandManager.RequerySuggested, so enablement is re-queried whenever WPF raises its
 * global requery. The generic variant converts the incoming parameter to T first.
 */
using System;
using System.Windows.Input;

namespace GalvoFen.Commands
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            // The parameterless overloads are wrapped in lambdas that ignore the command
            // parameter, so both constructors fill the same field shapes.
            _execute = _ => execute();
            _canExecute = canExecute != null ? _ => canExecute() : null;
        }

        public event EventHandler CanExecuteChanged
        {
            // Handlers are attached to the static RequerySuggested event rather than stored here,
            // so this class keeps no subscriber list of its own.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);
        public void Execute(object parameter) => _execute(parameter);

        /// <summary>
        /// Ép re-đánh-giá CanExecute ngay thay vì phải chờ event RequerySuggested kế tiếp
        /// của WPF (vốn phụ thuộc focus/input, có thể chậm, trông như nút treo).
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public RelayCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(CastParam(parameter));
        public void Execute(object parameter) => _execute(CastParam(parameter));

        private static T CastParam(object parameter)
        {
            // A value already of type T passes through and null gives default(T); otherwise
            // Convert.ChangeType is tried. For example, the string "5" with T = int becomes 5,
            // while "abc" throws inside and yields 0, so CanExecute and Execute then both see
            // default(T).
            if (parameter is T typed) return typed;
            if (parameter == null) return default;
            // Cố gắng convert khi binding Content trả về kiểu khác (vd string → int)
            try { return (T)System.Convert.ChangeType(parameter, typeof(T)); }
            catch { return default; }
        }
    }
}
