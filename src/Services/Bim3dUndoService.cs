using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using GalvoFen.Commands;
using GalvoFen.ViewModels;

namespace GalvoFen.Services;

/// <summary>
/// Service undo/redo toàn cục cho các thao tác 3D. Mỗi thao tác sửa dữ liệu 3D
/// gọi Push kèm Action undo + redo; Ctrl+Z / Ctrl+Shift+Z / Ctrl+Y lần lượt duyệt hai ngăn xếp;
/// danh sách lịch sử cho phép nhảy nhiều bước một lần.
/// </summary>
public sealed class Bim3dUndoService : BaseViewModel
{
    public static Bim3dUndoService Instance => _instance.Value;

    private static readonly Lazy<Bim3dUndoService> _instance = new(() => new Bim3dUndoService());

    private const int MaxUndoDepth = 100;

    private bool _isApplying;
    private readonly List<IBim3dUndoCommand> _undoStack = new();
    private readonly List<IBim3dUndoCommand> _redoStack = new();

    private Bim3dUndoService()
    {
        UndoCommand = new RelayCommand(_ => Undo(), _ => CanUndo);
        RedoCommand = new RelayCommand(_ => Redo(), _ => CanRedo);
        JumpToHistoryCommand = new RelayCommand(p =>
        {
            if (p is Bim3dUndoHistoryEntry entry) JumpHistory(entry);
        });
        try
        {
            // A failure to subscribe is swallowed so the singleton can still be built; history is
            // then not cleared when a project opens.
            ProjectFileService.Instance.ProjectOpened += (_, _) => Clear();
        }
        catch { }
    }

    // ── TRẠNG THÁI ───────────────────────────────────────────────────────
    public bool IsApplying => _isApplying;
    public bool CanUndo => _undoStack.Count > 0;
    public bool CanRedo => _redoStack.Count > 0;

    public IBim3dUndoCommand? PeekUndo => _undoStack.Count > 0 ? _undoStack[^1] : null;
    public IBim3dUndoCommand? PeekRedo => _redoStack.Count > 0 ? _redoStack[^1] : null;

    /// <summary>Phát mỗi khi nội dung hai ngăn xếp thay đổi.</summary>
    public event Action? StackChanged;
    public ICommand UndoCommand { get; }
    public ICommand RedoCommand { get; }
    public ICommand JumpToHistoryCommand { get; }

    /// <summary>Tooltip (Ctrl+Z) cho nút Quay lại 3D, hiển thị tên lệnh đang ở đỉnh ngăn.</summary>
    public string UndoToolTip => CanUndo
        ? "Hoàn tác: " + _undoStack[^1].Description + " - Ctrl+Z"
        : "Hoàn tác (Undo) - chưa có thao tác 3D nào để hoàn tác";

    public string RedoToolTip => CanRedo
        ? "Làm lại: " + _redoStack[^1].Description + " - Ctrl+Y"
        : "Làm lại (Redo) - chưa có thao tác nào vừa hoàn tác";

    // ── ĐẨY LỆNH MỚI ──────────────────────────────────────────────────────
    public void Push(IBim3dUndoCommand cmd)
    {
        // Commands pushed while an undo or redo is running are dropped, so replayed edits never
        // record themselves again.
        if (cmd is null || _isApplying) return;
        _undoStack.Add(cmd);
        // The oldest entry is dropped at index 0 once the depth passes 100, so at most 100 steps
        // can be undone.
        if (_undoStack.Count > MaxUndoDepth) _undoStack.RemoveAt(0);
        // A new edit makes the undone branch unreachable, so redo history is discarded.
        _redoStack.Clear();
        NotifyChanged();
    }

    public void Push(string description, Action undo, Action redo, string? tag = null)
        => Push(new Bim3dUndoCommand(description, undo, redo, tag));

    // ── UNDO / REDO ───────────────────────────────────────────────────────
    public void Undo() => ApplyOne(isUndo: true);
    public void Redo() => ApplyOne(isUndo: false);

    private bool ApplyOne(bool isUndo)
    {
        var source = isUndo ? _undoStack : _redoStack;
        var other  = isUndo ? _redoStack : _undoStack;
        if (source.Count == 0) return false;
        var cmd = source[^1];
        source.RemoveAt(source.Count - 1);
        // While the flag is set, Push ignores new commands, so edits made inside cmd.Undo/Redo do
        // not clear the redo stack or add duplicate entries.
        _isApplying = true;
        try
        {
            if (isUndo) cmd.Undo(); else cmd.Redo();
        }
        catch (Exception ex)
        {
            NotifyChanged();
            Report($"Không {(isUndo ? "hoàn tác" : "làm lại")} được \"{cmd.Description}\": {ex.Message}");
            return false;
        }
        finally
        {
            _isApplying = false;
        }
        // Only a command that ran without throwing moves to the opposite stack, which keeps each
        // stack matching the current model state.
        other.Add(cmd);
        NotifyChanged();
        Report(isUndo ? $"Đã hoàn tác: {cmd.Description}" : $"Đã làm lại: {cmd.Description}");
        return true;
    }

    /// <summary>Bỏ lệnh có gắn thẻ ở cả hai ngăn xếp (ví dụ: khi một kho mô hình bị xoá).</summary>
    public void RemoveByTag(string tag)
    {
        if (string.IsNullOrEmpty(tag)) return;
        // Both stacks are always searched; the sum is the total number of removed entries across
        // both.
        var changed = _undoStack.RemoveAll(c => c.Tag == tag) + _redoStack.RemoveAll(c => c.Tag == tag);
        if (changed > 0) NotifyChanged();
    }

    /// <summary>
    /// Chuyển lệnh tại đỉnh ngăn xếp có nhãn thỏa <paramref name="match"/> sang ngăn ngược lại.
    /// Trả về false nếu đỉnh không thỏa.
    /// </summary>
    public bool MoveTop(bool isUndo, Func<IBim3dUndoCommand, bool> match)
    {
        var source = isUndo ? _undoStack : _redoStack;
        var other  = isUndo ? _redoStack : _undoStack;
        if (source.Count == 0 || match is null) return false;
        var cmd = source[^1];
        bool matched;
        // A predicate that throws counts as no match, so the top stays where it is.
        try { matched = match(cmd); } catch { matched = false; }
        if (!matched) return false;
        // The command is moved without running Undo or Redo, so the caller must already have
        // brought the model into the matching state.
        source.RemoveAt(source.Count - 1);
        other.Add(cmd);
        NotifyChanged();
        return true;
    }

    // ── XOÁ TOÀN BỘ LỊCH SỬ ─────────────────────────────────────────────
    /// <summary>
    /// Xoá toàn bộ lịch sử 3D khi chuyển sang dự án khác.
    /// </summary>
    public void Clear()
    {
        if (_undoStack.Count == 0 && _redoStack.Count == 0) return;
        _undoStack.Clear();
        _redoStack.Clear();
        NotifyChanged();
    }

    /// <summary>Build history entries cho dropdown.</summary>
    public IReadOnlyList<Bim3dUndoHistoryEntry> BuildUndoHistoryEntries()
    {
        var items = new List<Bim3dUndoHistoryEntry>();
        for (int i = 0; i < _undoStack.Count; i++)
        {
            // Entries list the top of the stack first, so the entry at index i needs i + 1 steps;
            // for a stack of 3, the newest is Steps 1 and the oldest is Steps 3.
            var action = _undoStack[_undoStack.Count - 1 - i];
            items.Add(new Bim3dUndoHistoryEntry
            {
                Steps = i + 1,
                IsRedo = false,
                Label = action.Description
            });
        }
        return items;
    }

    public IReadOnlyList<Bim3dUndoHistoryEntry> BuildRedoHistoryEntries()
    {
        var items = new List<Bim3dUndoHistoryEntry>();
        for (int i = 0; i < _redoStack.Count; i++)
        {
            var action = _redoStack[_redoStack.Count - 1 - i];
            items.Add(new Bim3dUndoHistoryEntry
            {
                Steps = i + 1,
                IsRedo = true,
                Label = action.Description
            });
        }
        return items;
    }
    
    /// <summary>Jump tới entry — apply N lệnh undo hoặc N lệnh redo.</summary>
    public void JumpHistory(Bim3dUndoHistoryEntry entry)
    {
        if (entry == null) return;
        var n = entry.Steps;
        var isUndoMode = !entry.IsRedo;
        for (int i = 0; i < n; i++)
        {
            // The jump stops at the first failed or empty step, so it may apply fewer than Steps
            // commands.
            if (!ApplyOne(isUndoMode)) break;
        }
    }

    // ── PHÍM TẮT ─────────────────────────────────────────────────────────
    /// <summary>
    /// Gắn phím tắt vào phần tử chứa 3D để Ctrl+Z / Ctrl+Shift+Z / Ctrl+Y hoạt động.
    /// </summary>
    public static void AttachKeyBindings(UIElement element)
    {
        if (element is null) return;
        var svc = Instance;
        element.InputBindings.Add(new KeyBinding(svc.UndoCommand,
            Key.Z, ModifierKeys.Control));
        element.InputBindings.Add(new KeyBinding(svc.RedoCommand,
            Key.Y, ModifierKeys.Control));
        // Ctrl+Y and Ctrl+Shift+Z both map to redo; calling this twice on the same element adds
        // the bindings again.
        element.InputBindings.Add(new KeyBinding(svc.RedoCommand,
            Key.Z, ModifierKeys.Control | ModifierKeys.Shift));
    }

    // ── NỘI BỘ ───────────────────────────────────────────────────────────
    private void NotifyChanged()
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        OnPropertyChanged(nameof(UndoToolTip));
        OnPropertyChanged(nameof(RedoToolTip));
        // This makes WPF re-run CanExecute, so the buttons and shortcuts pick up the new
        // CanUndo/CanRedo.
        CommandManager.InvalidateRequerySuggested();
        // An exception from a StackChanged handler is swallowed so it cannot interrupt a push,
        // undo or redo.
        try { StackChanged?.Invoke(); } catch { }
    }

    public static void Report(string message)
    {
        try
        {
            var vm = GalvoFen.ViewModels.MainVM.Instance;
            if (vm != null) vm.StatusText = message;
        }
        catch { }
    }
}
