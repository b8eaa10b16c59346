/*
 * Defines the undo/redo command contract and a command that simply runs caller-supplied undo and
 * redo delegates, plus a record describing history entries for display.
 */
namespace GalvoFen.Services;

/// <summary>
/// 所有 Ctrl+Z / Ctrl+Y 可操作的命令共同介面。
/// </summary>
public interface IBim3dUndoCommand
{
    /// <summary>還原此操作（Ctrl+Z）</summary>
    void Undo();

    /// <summary>重做此操作（Ctrl+Y）</summary>
    void Redo();

    /// <summary>命令描述，用於狀態列/日誌顯示</summary>
    string Description { get; }

    /// <summary>資源標籤（如構件 Id、圖層名稱）</summary>
    string? Tag { get; }
}

/// <summary>
/// 通用命令：Undo/Redo 由外部提供的 delegate 執行。
/// </summary>
public sealed class Bim3dUndoCommand : IBim3dUndoCommand
{
    public string Description { get; }
    public string? Tag { get; }

    private readonly Action _undo;
    private readonly Action _redo;

    public Bim3dUndoCommand(string description, Action undo, Action redo, string? tag = null)
    {
        Description = description ?? "";
        // Both delegates are required; a null description becomes "" and the tag may stay null.
        _undo = undo ?? throw new ArgumentNullException(nameof(undo));
        _redo = redo ?? throw new ArgumentNullException(nameof(redo));
        Tag = tag;
    }

    /// <summary>
    /// No state is kept, so each call runs its delegate again; repeated Undo calls are not blocked
    /// here.
    /// </summary>
    public void Undo() => _undo();
    public void Redo() => _redo();
}

/// <summary>
/// 給 UI 顯示用的歷史記錄條目。
/// </summary>
public sealed class Bim3dUndoHistoryEntry
{
    public string Label { get; init; } = "";
    public int Steps { get; init; }
    public bool IsRedo { get; init; }
}
