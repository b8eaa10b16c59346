using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Types;
using DrawPoint = System.Windows.Point;

namespace GalvoFen.Anim4D;

/// <summary>
/// Đổi mẫu thư viện (Anim) hàng loạt cho các đối tượng đã chọn trên mặt bằng. Đối tượng dựng từ
/// tham số (cổng, bảng LED, người...) không đổi mẫu thư viện được.
/// </summary>
public sealed partial class SiteLayoutVM
{
    /// <summary>
    /// Đổi các đối tượng <paramref name="ids"/> sang mẫu thư viện <paramref name="newLib"/>.
    /// Trả null khi xong (hoặc không còn gì phải đổi), "" khi mẫu trống hay là mẫu tham số, còn lại là
    /// thông báo lỗi. Có <paramref name="setType"/> thì gán luôn loại <paramref name="typeId"/>.
    /// Tên tự sinh được đặt lại theo tên mẫu (hoặc loại) mới; tên tự đặt giữ nguyên.
    /// </summary>
    internal string? SwapLib(IReadOnlyCollection<string> ids, string newLib, string? typeId = null, bool setType = false)
    {
        // A null or blank library id is normalised to empty so that empty input and parametric
        // libraries both get the "" result, which callers can tell apart from an error message.
        newLib = (newLib ?? "").Trim();
        if (newLib.Length == 0 || SiteParamKit.IsParamLib(newLib)) return "";
        RigDocument? rig = RigOf(newLib);
        if (rig == null) return "Mẫu này không còn trong thư viện. Mở lại danh sách để chọn mẫu khác.";
        string newName = string.IsNullOrWhiteSpace(rig.Name) ? newLib : rig.Name.Trim();
        if (rig.ErrorCount > 0) return $"Mẫu \"{newName}\" còn lỗi: mở thư viện Anim để sửa trước khi dùng.";
        TypeDef? wantedType = setType && typeId != null ? TypeService.Instance.Get(typeId) : null;
        // tên "Tên theo mẫu" lấy theo loại nếu đổi kèm loại
        string baseName = wantedType?.Name ?? newName;

        // Duplicate ids are dropped and ids with no row left (for example after the layout
        // reloads) are skipped quietly; the call fails only when none of them resolve.
        var rows = ids.Distinct().Select(FindRow).Where(r => r != null).Select(r => r!).ToList();
        if (rows.Count == 0) return "Không tìm thấy đối tượng (mặt bằng vừa nạp lại?). Chọn lại rồi đổi.";
        // One parametric object in the selection stops the whole swap, so a mixed selection is
        // never partly changed.
        if (rows.Any(r => r.It.IsParam || SiteParamKit.IsParamLib(r.It.Lib)))
            return "Đối tượng dựng từ tham số (cổng, bảng LED, chữ 3D, người, camera...) không đổi mẫu thư viện được.";

        var order = new Dictionary<string, int>(StringComparer.Ordinal);
        // This maps each item id to its position in the document, so the swap and the auto names
        // follow layout order rather than selection order. Ids with no position sort last.
        for (int i = 0; i < _doc.Items.Count; i++) order[_doc.Items[i].Id] = i;
        // Rows already on the new library are skipped, unless a different type is also being set.
        // If nothing is left, the result is null as if the swap had finished.
        var todo = rows.Where(r => !string.Equals(r.It.Lib, newLib, StringComparison.Ordinal)
            || (setType && r.It.TypeId != typeId)).OrderBy(r => order.TryGetValue(r.Id, out var n) ? n : int.MaxValue).ToList();
        if (todo.Count == 0) return null;

        // tự đặt tên lại theo mẫu mới (bỏ qua nếu bạn đã tự đặt tên riêng).
        // Tên theo mẫu cũ hoặc theo loại đang gán đều được coi là tên tự sinh.
        var renameIds = new HashSet<string>(todo.Where(r =>
                (SiteLibSwap.IsAutoName(r.It.Name, r.Rig?.Name, r.It.Lib)
                 || SiteLibSwap.IsAutoName(r.It.Name, TypeService.Instance.Get(r.It.TypeId)?.Name))
                && !SiteLibSwap.IsAutoName(r.It.Name, baseName))
            .Select(r => r.Id), StringComparer.Ordinal);
        // Names that are about to be replaced don't count as taken, so the renamed objects can
        // reuse the base name and its numbers. The check ignores case, so "Xe" and "xe" clash.
        var used = new HashSet<string>(_doc.Items.Where(i => !renameIds.Contains(i.Id))
            .Select(i => i.Name ?? ""), StringComparer.CurrentCultureIgnoreCase);
        int next = 0;

        // The swap is wrapped in undo-group breaks so that every object changes in one undo step,
        // kept apart from edits made just before or after it.
        BreakUndoGroup();
        Edit("swaplib", () =>
        {
            foreach (var r in todo)
            {
                SiteItem it = r.It;
                bool libChanged = !string.Equals(it.Lib, newLib, StringComparison.Ordinal);
                // đổi mẫu: phần theo mẫu lấy từ mẫu mới; phần còn lại giữ nguyên
                if (libChanged) SiteLibSwap.Apply(it, r.Rig, rig, newLib);
                if (setType) it.TypeId = typeId!;
                if (renameIds.Contains(it.Id)) it.Name = SiteLibSwap.NextName(baseName, used, ref next);
                if (libChanged)
                {
                    // The row takes the new rig before the use is recalculated, because UseAfter
                    // reads the new rig and the row must show its stages and poses.
                    r.TakeRig(rig);
                    it.Use = SiteLibSwap.UseAfter(it.Use, rig);
                }
                it.Normalize();
            }
        });
        BreakUndoGroup();
        // Change notices go out only after the edit is done, so the panels read the final state
        // and not a half-applied one.
        foreach (var r in todo) r.LibSwapped();
        // đang mở bảng chỉnh của chính đối tượng vừa đổi → dựng lại theo mẫu mới
        if (_selectedItem != null && todo.Contains(_selectedItem))
        {
            // The open detail panel still holds stage and pose rows from the old rig, so it is
            // rebuilt around the stage that was selected.
            RebuildStages(_selectedStage?.S);
            RebuildPoseRows();
        }
        RaiseSelection();
        return null;
    }

    /// <summary>
    /// Đưa phần thư viện của các đối tượng về theo bản đã lưu <paramref name="saved"/> (cùng id):
    /// loại, tên, mẫu, dáng (cả theo nhịp), đèn và công năng. Trả về true nếu có đối tượng đổi.
    /// </summary>
    internal bool SyncLibFrom(SiteLayoutDoc saved)
    {
        var bySaved = new Dictionary<string, SiteItem>(StringComparer.Ordinal);
        // TryAdd keeps the first item when the saved layout repeats an id, so a duplicate id
        // doesn't throw.
        foreach (var it in saved.Items) bySaved.TryAdd(it.Id, it);
        bool any = false;
        foreach (var it in _doc.Items)
        {
            // Only items where both the current and the saved copy are library hosts get restored;
            // items missing from the saved layout are left as they are.
            if (!LibHost.Is(it) || !bySaved.TryGetValue(it.Id, out var o) || !LibHost.Is(o)) continue;
            bool lib = false, changedType = false;
            if (it.TypeId != o.TypeId) { it.TypeId = o.TypeId; lib = true; }
            // The name is compared with ordinal rules, so a change that only affects letter case
            // is still restored.
            if (!string.Equals(it.Name, o.Name, StringComparison.Ordinal)) { it.Name = o.Name; lib = true; }
            if (!string.Equals(it.Lib, o.Lib, StringComparison.Ordinal))
            {
                it.Lib = o.Lib;
                // The pose dictionaries are copied, so later edits to the live layout don't change
                // the saved document.
                it.Pose = o.Pose == null ? null : new Dictionary<string, double>(o.Pose);
                // dáng theo nhịp — chỉ khi số nhịp khớp bản gốc
                if (it.Stages != null && o.Stages != null && it.Stages.Count == o.Stages.Count)
                    for (int k = 0; k < it.Stages.Count; k++)
                        if (it.Stages[k] != null && o.Stages[k] != null)
                            it.Stages[k]!.Pose = o.Stages[k]!.Pose == null ? null : new Dictionary<string, double>(o.Stages[k]!.Pose!);
                // The light is rebuilt field by field instead of shared, which keeps the saved
                // document separate from the live one.
                it.Light = o.Light == null ? null : new SiteLight
                {
                    Role = o.Light.Role, Off = o.Light.Off, W = o.Light.W, Lm = o.Light.Lm,
                    BeamH = o.Light.BeamH, BeamV = o.Light.BeamV, Tilt = o.Light.Tilt, Model = o.Light.Model,
                    Prio = o.Light.Prio,
                };
                it.Use = o.Use;
                lib = changedType = true;
            }
            if (!lib) continue;
            any = true;
            SiteItemRow? row = FindRow(it.Id);
            if (row != null)
            {
                // mẫu vừa quay về gốc → nạp lại mẫu cho hàng; còn lại chỉ báo đổi
                if (changedType && RigOf(it.Lib) is RigDocument r) { row.TakeRig(r); row.LibSwapped(); }
                else row.RaiseAll();
            }
        }
        return any;
    }
}
