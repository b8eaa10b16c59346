using System.Windows;
using GalvoFen.Commands;
using GalvoFen.ViewModels;

namespace GalvoFen;

public enum MessageInfo { Information, Warning, Error, Question, Success }
public enum MessageButtons { OK, OKCancel, YesNo, YesNoCancel, RetryCancel, Custom }
public enum MessageResult { None, OK, Yes, No, Cancel }

/// <summary>
/// State of one MessageWIN: text, icon glyph, which buttons show, and the answer. Setting
/// ResultKind through a button raises CloseRequested so the window closes.
/// </summary>
public class MessageVM : BaseViewModel
{
    public string Content { get; private set; } = "";
    public string Title { get; private set; } = "";
    public MessageInfo Type { get; private set; }
    public string Glyph => Type switch
    {
        MessageInfo.Warning => "⚠", MessageInfo.Error => "⛔", MessageInfo.Question => "?",
        MessageInfo.Success => "✔", _ => "ℹ"
    };
    public Visibility OkVisibility { get; private set; } = Visibility.Collapsed;
    public Visibility YesVisibility { get; private set; } = Visibility.Collapsed;
    public Visibility NoVisibility { get; private set; } = Visibility.Collapsed;
    public Visibility CancelVisibility { get; private set; } = Visibility.Collapsed;
    public string OkText { get; private set; } = "OK";
    public string CancelText => "Hủy";

    private string _buttonContent = "";
    /// <summary>Text of the custom button (MessageButtons.Custom); it answers OK.</summary>
    public string ButtonContent { get => _buttonContent; set => SetProperty(ref _buttonContent, value); }
    private Visibility _buttonVisibility = Visibility.Collapsed;
    public Visibility ButtonVisibility { get => _buttonVisibility; set => SetProperty(ref _buttonVisibility, value); }

    private string? _errorDetail;
    public string? ErrorDetail { get => _errorDetail; private set => SetProperty(ref _errorDetail, value); }
    public Visibility DetailVisibility => string.IsNullOrEmpty(ErrorDetail) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>The button the user pressed; None while open or when closed with the title-bar X.</summary>
    public MessageResult ResultKind { get; private set; } = MessageResult.None;
    /// <summary>The answer Enter picks (defaultResult, or the first positive button).</summary>
    public MessageResult DefaultResult { get; private set; }
    /// <summary>What Escape and the close box mean: Cancel, else No, else OK.</summary>
    public MessageResult CancelResult { get; private set; }

    public event System.Action? CloseRequested;
    public RelayCommand<string> AnswerCommand { get; }

    public MessageVM()
    {
        AnswerCommand = new RelayCommand<string>(s => Answer(System.Enum.Parse<MessageResult>(s)));
    }

    public void Configure(string content, string title, MessageInfo type, MessageButtons buttons, MessageResult defaultResult)
    {
        Content = content; Title = title; Type = type;
        bool ok = buttons is MessageButtons.OK or MessageButtons.OKCancel or MessageButtons.RetryCancel;
        bool yesNo = buttons is MessageButtons.YesNo or MessageButtons.YesNoCancel;
        bool cancel = buttons is MessageButtons.OKCancel or MessageButtons.YesNoCancel or MessageButtons.RetryCancel;
        OkVisibility = ok ? Visibility.Visible : Visibility.Collapsed;
        YesVisibility = NoVisibility = yesNo ? Visibility.Visible : Visibility.Collapsed;
        CancelVisibility = cancel ? Visibility.Visible : Visibility.Collapsed;
        // RetryCancel answers OK for Retry, as the native fallback maps it.
        OkText = buttons == MessageButtons.RetryCancel ? "Thử lại" : "OK";
        CancelResult = cancel ? MessageResult.Cancel : yesNo ? MessageResult.No : MessageResult.OK;
        DefaultResult = defaultResult != MessageResult.None ? defaultResult : yesNo ? MessageResult.Yes : MessageResult.OK;
        OnPropertyChanged(string.Empty);
    }

    public void SetErrorDetail(string detail)
    {
        ErrorDetail = detail;
        OnPropertyChanged(nameof(DetailVisibility));
    }

    public void Answer(MessageResult r)
    {
        ResultKind = r;
        CloseRequested?.Invoke();
    }
}
