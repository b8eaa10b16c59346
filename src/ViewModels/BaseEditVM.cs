/*
 * Base for edit dialog view models: its constructor binds Close, OK, Apply and Help commands to
 * virtual handlers that subclasses can override. OK and Apply both call Validate and then
 * CommitChanges, and record the outcome in Result. Close records 0, OK records 1 and closes, and
 * Apply records 2 but keeps the window open.
 */
using GalvoFen.Commands;
using System.Windows;
using System.Windows.Input;

namespace GalvoFen.ViewModels
{
    public abstract class BaseEditVM : BaseViewModel
    {
        /// <summary>
        /// Result holds 0 after Close, 1 after OK and 2 after Apply, and is unchanged when
        /// validation fails.
        /// </summary>
        public int Result { get; set; }
        private string _windowTitle = "Edit";
        public string WindowTitle
        {
            get => _windowTitle;
            set
            {
                _windowTitle = value;
                OnPropertyChanged(nameof(WindowTitle));
            }
        }
        public ICommand CloseCommand { get; }
        public ICommand OKCommand { get; }
        public ICommand ApplyCommand { get; }
        public ICommand HelpCommand { get; }

        protected BaseEditVM()
        {
            CloseCommand = new RelayCommand<Window>(OnClose);
            OKCommand = new RelayCommand<Window>(OnOK);
            ApplyCommand = new RelayCommand<Window>(OnApply);
            HelpCommand = new RelayCommand<object>(_ => OnHelp());
        }

        /// <summary>
        /// The default accepts everything; overrides return false with a message to block OK and
        /// Apply.
        /// </summary>
        protected virtual bool Validate(out string errorMessage)
        {
            errorMessage = "";
            return true;
        }

        protected virtual void CommitChanges() { }

        protected virtual void OnClose(Window w)
        {
            Result = 0;
            // The window parameter may be null, in which case only Result changes.
            w?.Close();
        }

        protected virtual void OnOK(Window w)
        {
            // On failure the message is shown as a warning, and the window stays open with nothing
            // committed.
            if (!Validate(out string msg))
            {
                BTMessage.Message(msg, MessageInfo.Warning);
                return;
            }
            CommitChanges();
            Result = 1;
            w?.Close();
        }

        protected virtual void OnApply(Window w)
        {
            if (!Validate(out string msg))
            {
                BTMessage.Message(msg, MessageInfo.Warning);
                return;
            }
            CommitChanges();
            // Unlike OK, Apply does not close the window, so the user can keep editing after
            // committing.
            Result = 2;
        }

        protected virtual void OnHelp()
        {
        }
    }
}
