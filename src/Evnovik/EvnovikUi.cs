using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;
using GalvoFen.Panels;
using GalvoFen.Types;
using GalvoFen.Views;
using WinBrush = System.Windows.Media.Brush;
using WinBrushes = System.Windows.Media.Brushes;
using WinColor = System.Windows.Media.Color;

namespace GalvoFen.Evnovik;

/// <summary>Hộp thoại chọn tệp + điều hướng trình nạp, dùng chung cho cả trang chủ và ngăn Loại.</summary>
public static class EvnovikUi
{
    public const string Filter = "Thư viện GalvoFen (*.evnovik)|*.evnovik";
    /// <summary>
    /// Remembered for the whole session and shared by every dialog opened through PickFiles.
    /// </summary>
    static string? _lastDir;

    /// <summary>Mở hộp thoại chọn tệp .evnovik. Không chọn gì thì trả mảng rỗng.</summary>
    public static string[] PickFiles(Window? owner, bool many = true, string? title = null,
                                     string? startDir = null)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = Filter,
            Multiselect = many,
            Title = title ?? "Nạp thư viện",
            CheckFileExists = true
        };
        // Mở thư mục được chỉ định, rồi tới nơi vừa dùng, sau cùng là thư viện hệ thống.
        var dir = startDir is { Length: > 0 } s && System.IO.Directory.Exists(s) ? s
                  : (_lastDir is { Length: > 0 } && System.IO.Directory.Exists(_lastDir)
                     ? _lastDir
                     : GalvoFen.Services.InbSystemContent.LibraryFolderFor(null));
        // LibraryFolderFor may return a folder that does not exist, so it is checked before use.
        if (dir is not null && System.IO.Directory.Exists(dir))
            dlg.InitialDirectory = dir;

        // The dialog is parented only to a visible owner. On success the folder of the first
        // chosen file is remembered before the names are returned.
        return (owner is { IsVisible: true } ? dlg.ShowDialog(owner) : dlg.ShowDialog()) != true
               || dlg.FileNames.Length == 0
               ? System.Array.Empty<string>()
               : (_lastDir = System.IO.Path.GetDirectoryName(dlg.FileNames[0]), dlg.FileNames).FileNames;
    }

    public static bool IsEvnovikPath(string? path) =>
        path != null && path.EndsWith(".evnovik", System.StringComparison.OrdinalIgnoreCase)
                     && File.Exists(path);

    /// <summary>Nạp các tệp .evnovik qua hộp thoại nạp. Trả về thông báo của tệp cuối (null nếu không nạp).</summary>
    public static string? LoadFiles(Window? owner, System.Collections.Generic.IEnumerable<string> files)
    {
        string? last = null;
        // Files that are not existing .evnovik paths are skipped silently. Each file opens its own
        // load dialog, and only the last non-null message is kept.
        foreach (var p in files.Where(IsEvnovikPath).ToList())
            if (EvnovikLoadWIN.ShowFor(owner, p) is { } msg) last = msg;
        return last;
    }

    /// <summary>Nạp mới thư viện (chọn tệp). Trả về thông báo tệp cuối.</summary>
    public static string? LoadNew(Window? owner, string? title = null, string? templateId = null)
        => LoadFiles(owner, PickFiles(owner, true, title,
            templateId is { } tid ? GalvoFen.Services.InbSystemContent.LibraryFolderFor(tid) : null));

    /// <summary>
    /// Nạp lại đúng tệp đã nạp của thư viện. Không còn tệp ở đường dẫn cũ thì
    /// chọn tệp tay.
    /// </summary>
    public static string? Reload(Window? owner, string familyId)
    {
        if (EvnovikLibrary.Instance.Get(familyId) is not { } f) return null;
        var path = f.Row.SrcPath ?? "";
        // Falls back to a system library file with the same file name when the stored path is
        // empty or gone.
        if (path.Length == 0 || !File.Exists(path))
        {
            // Không thấy tệp: thử tên tệp trong thư viện hệ thống trước.
            var inSys = GalvoFen.Services.InbSystemContent.FindSystemLibrary(Path.GetFileName(path));
            if (inSys is not null) path = inSys;
        }
        // Checked again because the system library lookup may also find nothing.
        if (path.Length == 0 || !File.Exists(path))
        {
            var msg = $"Không còn tệp gốc của thư viện \"{f.Row.Name}\"" +
                      (path.Length > 0 ? $" ({path})" : "")
                      + ". Chọn tệp thư viện để nạp lại?";
            if (BTMessage.Show(owner, msg, "Nạp lại thư viện", MessageButtons.OKCancel,
                               MessageInfo.Question) != MessageResult.OK) return null;
            var picked = PickFiles(owner, false, "Chọn tệp để nạp lại \"" + f.Row.Name + "\"");
            if (picked.Length == 0) return null;
            path = picked[0];
        }
        // Loads through the same load dialog as a new load, so a reload and a fresh load follow
        // one path.
        return EvnovikLoadWIN.ShowFor(owner, path);
    }

    /// <summary>Nạp lại thư viện từ tệp khác (chọn tệp tay). Null nếu huỷ.</summary>
    public static string? ReloadFrom(Window? owner, string familyId)
    {
        if (EvnovikLibrary.Instance.Get(familyId) is not { } f) return null;
        var picked = PickFiles(owner, false, "Chọn tệp để nạp lại \"" + f.Row.Name + "\"");
        return picked.Length > 0 ? EvnovikLoadWIN.ShowFor(owner, picked[0]) : null;
    }

    /// <summary>Gỡ thư viện (gỡ loại theo, Ctrl+Z trả lại). Null nếu huỷ hoặc có lỗi.</summary>
    public static string? Unload(Window? owner, string familyId)
    {
        if (EvnovikLibrary.Instance.Get(familyId) is not { } f) return null;
        // Confirmation is asked only when no element uses the library. When elements use it,
        // Unload runs straight away and any refusal comes back as r.Error.
        if (EvnovikLibrary.Instance.Uses(familyId) == 0
            && !BTMessage.Confirm($"Gỡ thư viện \"{f.Row.Name}\" khỏi dự án? Các loại của thư viện gỡ theo (Ctrl+Z để lấy lại).",
                                  "Gỡ thư viện", owner, MessageInfo.Warning)) return null;
        var r = EvnovikLibrary.Instance.Unload(familyId);
        if (!r.Done)
        {
            BTMessage.Show(owner, r.Error ?? "Không gỡ được thư viện.", "Gỡ thư viện",
                           MessageButtons.OK, MessageInfo.Warning);
            return null;
        }
        // Only the first report line is shown; a fixed text covers an empty report.
        return r.Report.FirstOrDefault() ?? "Đã gỡ thư viện.";
    }

    /// <summary>Đổi tên hiển thị thư viện. Null nếu không đổi (huỷ/trùng/rỗng).</summary>
    public static string? Rename(Window? owner, string familyId)
    {
        if (EvnovikLibrary.Instance.Get(familyId) is not { } f) return null;
        var dlg = new SimpleTextInputDialog("Đổi tên thư viện", "Tên thư viện:", f.Row.Name);
        // Owner is set only when it is visible, matching the rule in PickFiles.
        if (owner is { IsVisible: true }) dlg.Owner = owner;
        if (dlg.ShowDialog() != true) return null;
        var name = (dlg.InputText ?? "").Trim();
        // An unchanged name, after trimming, returns null without calling Rename. Empty or
        // duplicate names are left for Rename to reject.
        if (name == f.Row.Name) return null;
        var r = EvnovikLibrary.Instance.Rename(familyId, name);
        if (!r.Done)
        {
            BTMessage.Show(owner, r.Error ?? "Không đổi tên được.", "Đổi tên thư viện",
                           MessageButtons.OK, MessageInfo.Warning);
            return null;
        }
        return $"Đã đổi tên thư viện thành \"{name}\".";
    }

    /// <summary>Mở hộp Thuộc tính loại, không chỉ loại thì mở loại mặc định của thư viện.</summary>
    public static void TypeProperties(Window? owner, string familyId, string? typeId = null)
    {
        if (EvnovikLibrary.Instance.Get(familyId) is not { } f) return;
        TypePropertiesWIN.ShowFor(owner, familyId, typeId ?? f.Def.DefaultTypeId);
    }

    /// <summary>Chọn tệp nguồn đã nạp trong Explorer. True nếu tìm thấy tệp.</summary>
    public static bool ShowFile(string? path)
    {
        if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return false;
        try
        {
            // explorer.exe /select opens the folder with the file highlighted. Quotes keep paths
            // with spaces intact.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                                                 "explorer.exe", $"/select,\"{path}\"")
                                             { UseShellExecute = true });
            return true;
        }
        catch (System.Exception) { return false; }
    }

    /// <summary>Dựng/sửa phần tử là thao tác 3D View: hiện cửa sổ chính và đưa tiêu điểm vào 3D View.</summary>
    public static void FocusViewer()
    {
        try
        {
            if (System.Windows.Application.Current?.MainWindow is { } w)
            {
                // A minimized window is restored first, so the viewer can take focus.
                if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
                w.Activate();
            }
            // Focus is best effort; the empty catch below swallows any failure.
            GalvoFen.Views.IfcViewerPanel.Current?.Viewer?.Focus();
        }
        catch (System.Exception) { }
    }

    public static string UsesText(EvnovikFamily f)
    {
        var n = EvnovikLibrary.Instance.Uses(f.FamilyId);
        // Example: 3 uses with template word "cột" gives "3 cột".
        return n == 0 ? "chưa dùng" : $"{n} {f.Template?.Word ?? "cấu kiện"}";
    }
}

/// <summary>
/// Lệnh của thư viện EVNOVIK trong bảng Loại: đặt và chọn phần tử trong 3D View.
/// </summary>
public sealed class EvnovikFamilyCmds : GalvoFen.Browsers.FamilyCmds
{
    public static EvnovikFamilyCmds Instance { get; } = new EvnovikFamilyCmds();
    EvnovikFamilyCmds() { }

    string Word(FamilyDef f) => EvnovikLibrary.Instance.Get(f.Id)?.Template?.Word ?? "cấu kiện";

    string How(FamilyDef f) =>
        EvnovikLibrary.Instance.Get(f.Id)?.Template?.Placement == "line"
            ? "bấm đầu A rồi đầu B" : "bấm vào giao trục để đặt";

    public override string Tail(FamilyDef f) =>
        "Bấm đúp hoặc Enter: Thuộc tính loại. F2 đổi tên, Delete xoá; chuột phải: Nhân bản. Chuột phải ở tên thư viện: Nạp lại, Đổi tên, Gỡ khỏi dự án.";
    public override string CreateText(FamilyDef f) => "Đặt " + Word(f);
    public override string CreateTip(FamilyDef f, bool type) =>
        $"Đặt {Word(f)}{(type ? " loại này" : " loại mặc định")} vào 3D View: {How(f)}{(How(f).StartsWith("bấm vào", StringComparison.Ordinal) ? ", Space xoay 90°" : "")}, Esc kết thúc.";
    public override string SelectWord(FamilyDef f, bool type) => Word(f);

    public override async Task SelectAllAsync(FamilyDef f, string? typeId, string name, GalvoFen.Browsers.FamilyUi ui)
    {
        var word = Word(f);
        // A null typeId selects every element of the family, whatever its type.
        var ids = ElementService.Instance.Doc.All
            .Where(e => e.Fam == f.Id && (typeId is null || e.Type == typeId))
            .Select(e => e.Id).ToList();
        if (ids.Count == 0) { ui.Note($"Chưa có {word} nào dùng {name}."); return; }
        int n = await ElementView.Instance.SelectAsync(ids);
        // SelectAsync may select fewer than asked, such as only the elements shown in the 3D View,
        // so the two counts are reported separately.
        ui.Note(n == ids.Count ? $"Đã chọn {n} {word} dùng {name} trong 3D View."
                               : $"Có {ids.Count} {word} dùng {name}, đã chọn {n} {word} đang hiện trong 3D View.");
    }

    public override async Task CreateAsync(FamilyDef f, string? typeId, string name, GalvoFen.Browsers.FamilyUi ui)
    {
        // A non-null result is a refusal message. The viewer is focused only when placement
        // actually starts.
        if (await ElementView.Instance.StartPlaceAsync(f.Id, typeId) is { } no) ui.Note(no);
        else
        {
            EvnovikUi.FocusViewer();
            ui.Note($"Đang đặt {Word(f)} {name} trong 3D View: {How(f)}, Esc kết thúc.");
        }
    }
}
