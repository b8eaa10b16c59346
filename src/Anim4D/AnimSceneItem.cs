using System.Collections.Generic;
using GalvoFen.Models;
using GalvoFen.ViewModels;

namespace GalvoFen.Anim4D;

/// <summary>Một cảnh trong cửa sổ: dòng bim_anim_scenes + tài liệu cảnh, theo dõi undo/dirty.</summary>
public sealed class AnimSceneItem : BaseViewModel
{
    public Bim4dAnimSceneEntity Entity { get; }

    /// <summary>Tài liệu cảnh; gán lại thì chụp snapshot JSON mới.</summary>
    public AnimSceneDoc Doc
    {
        get => _doc;
        // A null value is replaced by an empty document, and every assignment takes a fresh
        // snapshot that undo, redo and the dirty check compare against.
        set { _doc = value ?? new AnimSceneDoc(); Snapshot = _doc.ToJson(); }
    }
    private AnimSceneDoc _doc = new();

    internal readonly List<string> UndoStack = new(), RedoStack = new();
    internal string? Snapshot;        // JSON doc gần nhất
    internal string? SavedJson;
    internal string? SavedName;

    public AnimSceneItem(Bim4dAnimSceneEntity e)
    {
        Entity = e;
        Doc = AnimSceneDoc.Parse(e.Json, out var failed); LoadFailed = failed;
        _name = string.IsNullOrWhiteSpace(e.Name) ? e.Id : e.Name;
        // Right after loading, the saved baseline equals the loaded state, so the item starts out
        // clean unless IsNew is set later.
        SavedJson = Snapshot; SavedName = _name;
    }

    /// <summary>Đặt mốc "đã lưu": chụp snapshot hiện tại, đồng bộ SavedJson/SavedName,
    /// xóa cờ dirty + IsNew.</summary>
    public void MarkSaved()
    {
        // The snapshot is taken again from the current Doc so that SavedJson matches exactly what
        // is being saved.
        Snapshot = Doc.ToJson();
        SavedJson = Snapshot;
        SavedName = Name;
        IsNew = false;
        LoadFailed = false; // đã lưu → bỏ cờ đọc lỗi
        IsDirty = false;
        OnPropertyChanged(nameof(Summary));
    }

    public bool LoadFailed { get; internal set; }

    /// <summary>So lại với mốc đã lưu — undo/redo đưa về đúng trạng thái đã lưu thì hết "chưa lưu".</summary>
    internal void RecheckDirty() => IsDirty = IsNew || Snapshot != SavedJson || Name != SavedName;
    public string Id => Entity.Id;

    private string _name;
    public string Name
    {
        get => _name;
        // Only an actual change of name sets dirty; assigning the same value has no effect.
        set { if (SetProperty(ref _name, value ?? "")) IsDirty = true; }
    }

    private bool _isDirty;
    /// <summary>Chưa lưu xuống DB. Có đổi tên là bật.</summary>
    public bool IsDirty
    {
        get => _isDirty;
        set { if (SetProperty(ref _isDirty, value)) OnPropertyChanged(nameof(Summary)); }
    }

    /// <summary>True = chưa có dòng trong DB.</summary>
    public bool IsNew { get; set; }

    public string Summary => $"{Doc.Objects.Count} đối tượng · {Doc.Duration.ToString("0.#", AnimSceneVM.Vn)} giây"
                             + (IsDirty ? " · chưa lưu" : "") + (LoadFailed ? " · đọc lỗi" : "");

    public void Touch() => OnPropertyChanged(nameof(Summary));
}
