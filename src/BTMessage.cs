/*
 * Shows modal message dialogs through a MessageWIN window bound to a MessageVM, and returns the
 * chosen MessageResult. Every public overload funnels into ShowCore. ShowCore moves onto the
 * application dispatcher, builds the window and keeps the app from shutting down while the dialog
 * is its only window. It then picks an owner and shows the dialog modally. When there is no usable
 * dispatcher, or the cross-thread invoke, window construction or showing fails before a result
 * exists, it falls back to the stock WPF MessageBox. Every return goes through Remember, which
 * stores the last result in Result.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace GalvoFen;

public static class BTMessage
{
    /// <summary>
    /// Overwritten by every call with the latest result as an int, so read it right after the call
    /// whose answer you need; any later message replaces it.
    /// </summary>
    public static int Result { get; set; }

    public static void Message(string content)
    {
        Show(content, MessageInfo.Information, MessageButtons.OK, null, null);
    }

    public static void Message(string content, MessageInfo title)
    {
        Show(content, title, MessageButtons.OK, null, null);
    }

    public static void Message(string content, MessageInfo title, string buttonContent)
    {
        // Passes MessageButtons.Custom plus the button text, which ShowCore writes into the view
        // model; the native fallback ignores the text and maps Custom to a plain OK button.
        ShowCore(content, DefaultTitle(title), title, MessageButtons.Custom, null, MessageResult.None, null, buttonContent);
    }

    public static void Warn(string content)
    {
        Show(content, MessageInfo.Warning, MessageButtons.OK, null, null);
    }

    public static MessageResult Show(string content, MessageInfo type = MessageInfo.Information, MessageButtons buttons = MessageButtons.OK,
        string? title = null, Window? owner = null, MessageResult defaultResult = MessageResult.None)
    {
        return ShowCore(content, title ?? DefaultTitle(type), type, buttons, owner, defaultResult, null, null);
    }

    public static MessageResult Show(string content, string title, MessageButtons buttons = MessageButtons.OK,
        MessageInfo type = MessageInfo.Information, MessageResult defaultResult = MessageResult.None)
    {
        // Although title is declared non-nullable, the ?? still covers a null passed at runtime,
        // and ShowCore also replaces a blank or whitespace title.
        return ShowCore(content, title ?? DefaultTitle(type), type, buttons, null, defaultResult, null, null);
    }

    public static MessageResult Show(Window? owner, string content, string? title = null, MessageButtons buttons = MessageButtons.OK,
        MessageInfo type = MessageInfo.Information, MessageResult defaultResult = MessageResult.None)
    {
        return ShowCore(content, title ?? DefaultTitle(type), type, buttons, owner, defaultResult, null, null);
    }

    public static MessageResult ShowError(string content, Exception? ex, string? title = null, Window? owner = null)
    {
        // ex.ToString() becomes the error detail given to vm.SetErrorDetail; the native fallback
        // drops it and shows only content.
        return ShowCore(content, title ?? DefaultTitle(MessageInfo.Error), MessageInfo.Error, MessageButtons.OK, owner, MessageResult.None,
            ex != null ? ex.ToString() : null, null);
    }

    public static bool Confirm(string content, string? title = null, Window? owner = null,
        MessageInfo type = MessageInfo.Question, bool defaultNo = false)
    {
        // True only for Yes, so No, dismissing without a choice, or a failing fallback all yield
        // false; defaultNo makes No the default result instead of None.
        return ShowCore(content, title ?? "Xác nhận", type, MessageButtons.YesNo, owner,
            defaultNo ? MessageResult.No : MessageResult.None, null, null) == MessageResult.Yes;
    }

    private static MessageResult ShowCore(string content, string title, MessageInfo type,
        MessageButtons buttons, Window? owner, MessageResult defaultResult, string? errorDetail, string? customButton)
    {
        // Null content becomes empty so neither the view model nor MessageBox receives null.
        content ??= string.Empty;
        title = string.IsNullOrWhiteSpace(title) ? DefaultTitle(type) : title!;
        var dispatcher = Application.Current?.Dispatcher;
        // With no Application or a dispatcher already shutting down, the native MessageBox is
        // shown on the calling thread with no owner.
        if (dispatcher is null || dispatcher.HasShutdownStarted)
            return Remember(ShowNativeFallback(content, title, type, buttons, defaultResult, null));

        // Off the UI thread the whole call re-enters ShowCore synchronously via Invoke; the inner
        // call already records the result, and if Invoke throws the native box is shown on the
        // calling thread instead.
        if (!dispatcher.CheckAccess())
        {
            try
            {
                return dispatcher.Invoke(() => ShowCore(content, title, type, buttons, owner, defaultResult, errorDetail, customButton));
            }
            catch (Exception)
            {
                return Remember(ShowNativeFallback(content, title, type, buttons, defaultResult, null));
            }
        }

        var app = Application.Current;
        // Captured because creating a Window while MainWindow is unset makes WPF adopt it as
        // MainWindow; RestoreMainWindow undoes that afterwards.
        var previousMainWindow = app.MainWindow;

        MessageWIN win;
        MessageVM vm;
        try
        {
            vm = new MessageVM();
            vm.Configure(content, title, type, buttons, defaultResult);
            if (customButton != null)
            {
                vm.ButtonContent = customButton;
                vm.ButtonVisibility = Visibility.Visible;
            }
            if (!string.IsNullOrEmpty(errorDetail))
                vm.SetErrorDetail(errorDetail);
            win = new MessageWIN { DataContext = vm };
        }
        catch (Exception)
        {
            RestoreMainWindow(app, previousMainWindow);
            return Remember(ShowNativeFallback(content, title, type, buttons, defaultResult, owner));
        }
        RestoreMainWindow(app, previousMainWindow);

        ShutdownMode? restoreShutdown = null;
        try
        {
            // Under OnLastWindowClose, closing the dialog when it is the only window would end the
            // application, so the mode is switched to OnExplicitShutdown and put back in finally.
            if (app.ShutdownMode == ShutdownMode.OnLastWindowClose &&
                !app.Windows.OfType<Window>().Any(w => !ReferenceEquals(w, win)))
            {
                restoreShutdown = app.ShutdownMode;
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            }
        }
        catch { /* ignore */ }

        try
        {
            ApplyOwner(win, owner);
            win.ShowDialog();
        }
        catch (Exception)
        {
            // Restores the shutdown mode here and clears the flag so finally does not repeat it;
            // if the view model already holds an answer it is kept, otherwise the native box asks
            // again.
            try { if (win.IsVisible) win.Close(); } catch { /* ignore */ }
            if (restoreShutdown != null) { try { app.ShutdownMode = restoreShutdown.Value; } catch { } restoreShutdown = null; }
            if (vm.ResultKind == MessageResult.None)
                return Remember(ShowNativeFallback(content, title, type, buttons, defaultResult, null));
        }
        finally
        {
            if (restoreShutdown != null)
            {
                try { app.ShutdownMode = restoreShutdown.Value; } catch { }
            }
        }

        return Remember(vm.ResultKind);
    }

    private static MessageResult Remember(MessageResult result)
    {
        Result = (int)result;
        return result;
    }

    private static void RestoreMainWindow(Application app, Window? previous)
    {
        try
        {
            // Only a MessageWIN that replaced the previous MainWindow is undone; any other main
            // window is left as is.
            if (app.MainWindow is MessageWIN && !ReferenceEquals(app.MainWindow, previous))
                app.MainWindow = previous;
        }
        catch { /* ignore */ }
    }

    /// <summary>True = cửa sổ thông báo tạm (Topmost, không owner, không hiện trên taskbar).</summary>
    private static bool IsTransientToast(Window w)
    {
        // Such windows are skipped when picking a dialog owner; any exception while reading the
        // properties counts as not transient.
        try { return w is not MessageWIN && w.Topmost && w.Owner == null && !w.ShowInTaskbar; }
        catch { return false; }
    }

    /// <summary>
    /// Information and any unlisted type fall to the last, generic title.
    /// </summary>
    private static string DefaultTitle(MessageInfo type) => type switch
    {
        MessageInfo.Warning => "Cảnh báo",
        MessageInfo.Error => "Lỗi",
        MessageInfo.Question => "Xác nhận",
        MessageInfo.Success => "Thành công",
        _ => "Thông báo"
    };

    private static bool IsUsableOwner(Window? w, Window self)
    {
        try
        {
            // An owner must differ from the dialog, belong to the current thread, and be loaded
            // and visible; any exception counts as unusable.
            return w != null && !ReferenceEquals(w, self)
                && w.Dispatcher.CheckAccess() && w.IsLoaded && w.IsVisible;
        }
        catch { return false; }
    }

    private static void ApplyOwner(Window win, Window? owner)
    {
        // Order: the caller's owner if usable, else the first active usable non-toast window, else
        // MainWindow if usable, else none.
        var target = IsUsableOwner(owner, win) ? owner : null;
        if (target is null)
        {
            try
            {
                var app = Application.Current;
                if (app != null)
                {
                    target = app.Windows.OfType<Window>()
                        .FirstOrDefault(w => w.IsActive && IsUsableOwner(w, win) && !IsTransientToast(w));
                    if (target is null && IsUsableOwner(app.MainWindow, win))
                        target = app.MainWindow;
                }
            }
            catch { target = null; }
        }

        if (target != null)
        {
            // With an owner the dialog centers on it and stays off the taskbar; without one it
            // centers on screen, appears in the taskbar and is kept above other windows.
            win.Owner = target;
            win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            win.ShowInTaskbar = false;
        }
        else
        {
            win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            win.ShowInTaskbar = true;
            win.Topmost = true;
        }
    }

    private static MessageResult ShowNativeFallback(string content, string title, MessageInfo type,
        MessageButtons buttons, MessageResult defaultResult, Window? owner)
    {
        try
        {
            // RetryCancel has no MessageBox counterpart and is shown as OK/Cancel; Custom and OK
            // both become a single OK button.
            var btn = buttons switch
            {
                MessageButtons.OKCancel => System.Windows.MessageBoxButton.OKCancel,
                MessageButtons.RetryCancel => System.Windows.MessageBoxButton.OKCancel,
                MessageButtons.YesNo => System.Windows.MessageBoxButton.YesNo,
                MessageButtons.YesNoCancel => System.Windows.MessageBoxButton.YesNoCancel,
                _ => System.Windows.MessageBoxButton.OK
            };
            var icon = type switch
            {
                MessageInfo.Warning => System.Windows.MessageBoxImage.Warning,
                MessageInfo.Error => System.Windows.MessageBoxImage.Error,
                MessageInfo.Question => System.Windows.MessageBoxImage.Question,
                _ => System.Windows.MessageBoxImage.Information
            };
            var def = defaultResult switch
            {
                MessageResult.Yes => System.Windows.MessageBoxResult.Yes,
                MessageResult.No => System.Windows.MessageBoxResult.No,
                MessageResult.Cancel => System.Windows.MessageBoxResult.Cancel,
                MessageResult.OK => System.Windows.MessageBoxResult.OK,
                _ => System.Windows.MessageBoxResult.None
            };

            bool safeOwner = false;
            try
            {
                // Same thread, loaded and visible test as IsUsableOwner; every caller except the
                // build-failure path passes a null owner here.
                safeOwner = owner != null && owner.Dispatcher.CheckAccess()
                    && owner.IsLoaded && owner.IsVisible;
            }
            catch { safeOwner = false; }

            var r = safeOwner
                ? System.Windows.MessageBox.Show(owner, content, title, btn, icon, def)
                : System.Windows.MessageBox.Show(content, title, btn, icon, def);

            // OK under RetryCancel is reported as Cancel, so Retry never comes back from this
            // path; a None answer becomes No for YesNo and None otherwise.
            return r switch
            {
                System.Windows.MessageBoxResult.OK => buttons == MessageButtons.RetryCancel ? MessageResult.Cancel : MessageResult.OK,
                System.Windows.MessageBoxResult.Yes => MessageResult.Yes,
                System.Windows.MessageBoxResult.No => MessageResult.No,
                System.Windows.MessageBoxResult.Cancel => MessageResult.Cancel,
                _ => buttons == MessageButtons.YesNo ? MessageResult.No : MessageResult.None
            };
        }
        catch (Exception)
        {
            // When MessageBox itself throws, the negative answer for the button set is returned:
            // No for YesNo, Cancel for any set with Cancel, None for OK or Custom.
            return buttons switch
            {
                MessageButtons.YesNo => MessageResult.No,
                MessageButtons.OKCancel or MessageButtons.YesNoCancel or MessageButtons.RetryCancel => MessageResult.Cancel,
                _ => MessageResult.None
            };
        }
    }
}
