using System.Windows.Controls;

namespace GalvoFen.Plan;

/// <summary>Thẻ tiến trình mở khung xem: tên khung, bước đang làm, thanh tiến trình (không rõ phần trăm thì chạy vòng).</summary>
public partial class ViewLoadingCard : UserControl
{
    public ViewLoadingCard() => InitializeComponent();

    /// <summary>Tên khung null: giữ tên đang hiện (tiến trình chỉ đổi bước).</summary>
    public void Set(string? title, string step, double? frac = null)
    {
        if (title != null) TxtTitle.Text = title;
        TxtStep.Text = step;
        Bar.IsIndeterminate = frac == null;
        if (frac is double f) Bar.Value = Math.Clamp(f, 0, 1);
    }
}
