/*
 * Drives a bill-of-quantities panel: it loads BoqInstance records through BoqRepository and lets
 * the user edit their line items, classification tree, bid packages and bidders. Results and
 * failures are mostly reported through StatusMessage instead of being thrown. Dialogs are never
 * opened here; the view subscribes to the Func events and returns the user's choice, or null to
 * cancel. Setting SelectedInstance drives the rest: it reloads bid packages, seeds blank rows,
 * rebuilds the tree and filtered view, and moves three handler sets onto the new instance. Edits
 * go into an unsaved set, which FlushUnsavedChangesToDatabase writes out with the packages and the
 * remembered selection.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.Schedules;
using GalvoFen.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace GalvoFen.Panels
{
    public class BoqPanelVM : BaseViewModel
    {
        /// <summary>
        /// Filled only by RefreshInstances and CreateFromTemplate, and trimmed by
        /// DeleteSelectedInstance; FlushUnsavedInstancesAndPackages uses it to drop unsaved
        /// instances that are no longer listed.
        /// </summary>
        public ObservableCollection<BoqInstance> Instances { get; } = new();
        /// <summary>
        /// Holds only the packages of SelectedInstance; RefreshBidPackages clears and reloads it on
        /// every selection change, and the flush saves all of them.
        /// </summary>
        public ObservableCollection<BoqBidPackage> BidPackages { get; } = new();

        /// <summary>
        /// Each of these fields records which instance one handler set (auto blank rows,
        /// classification sync, unsaved tracking) is attached to, so the matching method can detach
        /// from the old instance before hooking the new one.
        /// </summary>
        private BoqInstance? _autoRowSyncedInstance;
        private BoqInstance? _classificationLineItemsSyncedInstance;
        /// <summary>
        /// Read by SelectBidPackageAfterLoad only while RestoreSelection is inside the
        /// SelectedInstance setter; null the rest of the time.
        /// </summary>
        private string? _bidPackageIdToRestore;
        private BoqInstance? _unsavedTrackedInstance;
        /// <summary>
        /// Tracks instances by object identity, so a reloaded copy of the same BoQ is a separate
        /// entry from the object that was marked.
        /// </summary>
        private readonly HashSet<BoqInstance> _unsavedInstances = new(ReferenceEqualityComparer.Instance);

        /// <summary>
        /// Names of properties whose change notifications don't count as a user edit in
        /// OnLineItemPropertyChangedForUnsaved; the match is exact and case-sensitive, and a null
        /// or empty property name still marks the instance unsaved.
        /// </summary>
        private static readonly HashSet<string> NonUserEditLineItemProperties = new(StringComparer.Ordinal)
        {
            "Id", "BoqInstanceId", "Order", "IsResolverContext",
            "SourceDisplay", "SourceTooltip", "HasDuplicateSource",   // labels the panel computes
        };

        public BoqPanelVM()
        {
            // If the database isn't ready at construction, the panel starts empty with the "no
            // project" status until RefreshInstances is called again.
            RefreshInstances();
        }

        private BoqInstance? _selectedInstance;
        public BoqInstance? SelectedInstance
        {
            get => _selectedInstance;
            set
            {
                // The follow-up steps run only when SetProperty reports a change, and in this
                // order: bindings, packages, blank rows, tree and view, unsaved tracking, source
                // labels.
                if (SetProperty(ref _selectedInstance, value))
                {
                    // LineItems is derived from SelectedInstance, so its binding needs this
                    // explicit notification.
                    OnPropertyChanged(nameof(LineItems));
                    RefreshBidPackages();
                    // This step may seed blank rows into an empty instance. The later steps run
                    // after it, so the tree's per-item hooks and the unsaved-tracking hooks cover
                    // the seeded rows, while the seeding itself happens before the unsaved
                    // collection handler is attached.
                    AttachLineItemAutoRow();
                    RebuildClassificationTree();
                    AttachUnsavedTracking();
                    RefreshSourceDisplays(value);
                }
            }
        }

        /// <summary>
        /// Shared empty collection so LineItems is never null for the grid when nothing is
        /// selected; nothing in this class adds to it.
        /// </summary>
        private static readonly ObservableCollection<BoqLineItem> _emptyLineItems = new();

        public ObservableCollection<BoqLineItem> LineItems => SelectedInstance?.LineItems ?? _emptyLineItems;

        private BoqBidPackage? _selectedBidPackage;
        public BoqBidPackage? SelectedBidPackage
        {
            get => _selectedBidPackage;
            set => SetProperty(ref _selectedBidPackage, value);
        }

        private BoqBidder? _selectedBidder;
        public BoqBidder? SelectedBidder
        {
            get => _selectedBidder;
            set => SetProperty(ref _selectedBidder, value);
        }

        private string _statusMessage = "";
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        /// <summary>
        /// Pop-up chọn mẫu BoQ: UserControl (code-behind) subscribe event này để tự mở
        /// hộp chọn mẫu. Trả về <c>null</c> nếu người dùng huỷ pop-up.
        /// </summary>
        public event Func<List<BoqTemplate>, BoqTemplate?>? TemplatePickRequested;

        /// <summary>
        /// Code-behind subscribe event này để hiện hộp chọn nguồn khối lượng cho dòng BoQ
        /// được bấm vào cột "Nguồn khối lượng"; <c>null</c> nếu người dùng huỷ.
        /// </summary>
        public event Func<BoqLineItem, BoqQuantitySourceRef?>? SourceRefEditRequested;

        /// <summary>code-behind subscribe để hiện folder picker (xuất Excel gói thầu)</summary>
        public event Func<string?>? ExportFolderPickRequested;

        /// <summary>code-behind subscribe để hiện OpenFileDialog (nhập file báo giá của nhà thầu)</summary>
        public event Func<string?>? ImportFilePickRequested;

        /// <summary>
        /// code-behind subscribe để hiện hộp nhập tên: nhận tên đề xuất, trả về tên người
        /// dùng gõ (hoặc <c>null</c> nếu huỷ).
        /// </summary>
        public event Func<string, string?>? NamePromptRequested;

        /// <summary>
        /// Code-behind subscribe để hiện hộp nhập tên nhà thầu -- nhận tên đề xuất, trả về tên
        /// người dùng gõ (hoặc <c>null</c>/chuỗi rỗng nếu huỷ).
        /// </summary>
        public event Func<string, string?>? BidderNamePromptRequested;

        /// <summary>
        /// Code-behind subscribe event này để hỏi xác nhận trước khi xoá nhà thầu hoặc
        /// ghi đè báo giá.
        /// </summary>
        public event Func<string, string, bool>? ConfirmRequested;

        /// <summary>
        /// Callers that act on a confirmation (RemoveBidder, ImportBidSubmission) therefore go
        /// ahead without asking when no view has subscribed.
        /// </summary>
        private bool Confirm(string message, string title)
            => ConfirmRequested?.Invoke(message, title) ?? true; // fail-open khi chưa gán handler

        /// <summary>
        /// Ngắt mọi subscriber (event delegates) khỏi VM này. Gọi khi ĐÓNG tab BoQ để VM của
        /// project đã đóng không bị giữ lại qua các delegate chưa gỡ.
        /// </summary>
        public void ClearDialogHandlers()
        {
            // Setting each event to null drops every subscriber at once, including one that was
            // added more than once.
            TemplatePickRequested = null;
            SourceRefEditRequested = null;
            ExportFolderPickRequested = null;
            ImportFilePickRequested = null;
            NamePromptRequested = null;
            BidderNamePromptRequested = null;
            ConfirmRequested = null;
        }

        // ---------------- Lifecycle + instance CRUD ----------------

        private static bool IsDatabaseReady
        {
            get
            {
                // Any exception from reading EstimateContext.Instance counts as "not ready", so
                // callers only ever see a bool.
                try
                {
                    return EstimateContext.Instance.IsInitialized && EstimateContext.Instance.Db != null;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Creates a fresh repository over the shared Db on each call; null means there is no
        /// project database, which each caller turns into a status message or a silent return.
        /// </summary>
        private static BoqRepository? GetRepository()
            => IsDatabaseReady
                ? new BoqRepository(EstimateContext.Instance.Db!)
                : null;

        /// <summary>
        /// Every instance is loaded and created under the fixed StandaloneBoqProjectId, not under a
        /// per-project id.
        /// </summary>
        private static string CurrentProjectId => StandaloneBoqProjectId;

        public void RefreshInstances()
        {
            // Unsaved marks are dropped before reloading, because the reloaded objects replace the
            // ones that were marked and the flush keeps only instances still present in Instances.
            ResetUnsavedTracking();
            Instances.Clear();
            // Clearing the selection first makes RestoreSelection's assignment a real change, so
            // the setter's reload chain runs.
            SelectedInstance = null;

            var repo = GetRepository();
            if (repo == null)
            {
                StatusMessage = "Chưa mở dự án nào.";
                return;
            }

            try
            {
                // On a load error the list may be partly filled; the method returns before
                // RestoreSelection, so nothing is selected.
                foreach (var inst in repo.LoadInstancesForProject(CurrentProjectId, true))
                    Instances.Add(inst);
            }
            catch (Exception ex)
            {
                StatusMessage = $"Tải danh sách BoQ thất bại: {ex.Message}";
                return;
            }

            RestoreSelection();
            StatusMessage = Instances.Count == 0
                ? "Chưa có BoQ nào cho dự án này - bấm \"Tạo mới\" để bắt đầu."
                : $"{Instances.Count} bộ BoQ.";
        }

        public void CreateFromTemplate()
        {
            if (!IsDatabaseReady)
            {
                StatusMessage = "Chưa mở dự án nào - không thể tạo BoQ.";
                return;
            }

            List<BoqTemplate> templates;
            try
            {
                // All() trả cả mẫu built-in lẫn mẫu tuỳ biến.
                templates = new BoqTemplateService().All().ToList();
            }
            catch (Exception ex)
            {
                StatusMessage = $"Không tải được danh sách mẫu BoQ: {ex.Message}";
                return;
            }
            if (templates.Count == 0)
            {
                StatusMessage = "Chưa có mẫu BoQ nào (built-in lẫn tuỳ biến).";
                return;
            }

            // With no subscriber this is null, and the method stops just as if the user had
            // cancelled.
            var chosen = TemplatePickRequested?.Invoke(templates);
            if (chosen == null) return; // người dùng huỷ pop-up

            // Tên mặc định = tên mẫu; người dùng đổi được trước khi tạo instance.
            var suggestedName = chosen.Name;
            // A null answer from the name prompt, or no prompt at all, falls back to the template
            // name, so cancelling that prompt still creates the instance.
            var typedName = NamePromptRequested?.Invoke(suggestedName) ?? suggestedName;
            var instance = BoqInstance.CreateFromTemplate(chosen, CurrentProjectId, typedName);

            Instances.Add(instance);
            SelectedInstance = instance; // chủ động mở luôn phiếu đang tạo, khỏi phải tìm lại trong list
            // The new instance exists only in memory until SaveSelectedInstance or the flush on
            // project save writes it.
            MarkInstanceUnsaved(instance);
            StatusMessage = $"Đã tạo BoQ '{instance.Name}' từ mẫu '{chosen.Name}' - bấm Lưu để ghi vào project.";
        }

        public void SaveSelectedInstance()
        {
            if (SelectedInstance == null) return;

            var repo = GetRepository();
            if (repo == null)
            {
                StatusMessage = "Chưa mở dự án - không thể lưu.";
                return;
            }

            // BoQ tạo/chỉnh tay (CUSTOM) được đồng bộ thành mẫu dùng lại (cập nhật mẫu đã gắn
            // qua LinkedTemplateId nếu có).
            string templateSyncMessage = "";
            // The template sync runs before the repository save, so the LinkedTemplateId it
            // assigns is part of the saved instance. A failed sync leaves the link unchanged and
            // only adds a note to the status.
            if (SelectedInstance.StandardCode == BoqStandardCode.CUSTOM)
            {
                try
                {
                    var template = new BoqTemplateService()
                        .SaveInstanceAsTemplate(SelectedInstance, nameOverride: null,
                                                existingTemplateId: SelectedInstance.LinkedTemplateId);
                    SelectedInstance.LinkedTemplateId = template.Id;
                    templateSyncMessage = $" - đã đồng bộ mẫu dùng lại '{template.Name}' " +
                        $"({template.ClassificationTree.Count} hạng mục), chọn lại được ở \"Tạo mới\"/Norm Picker cho MỌI dự án khác, kể cả sau khi tắt/mở lại phần mềm.";
                }
                catch (Exception ex)
                {
                    templateSyncMessage = $" (Đồng bộ mẫu dùng lại thất bại: {ex.Message} - dữ liệu BoQ của dự án vẫn được lưu bình thường.)";
                }
            }

            try
            {
                repo.SaveInstance(SelectedInstance);
                // Only a successful save clears the unsaved mark; on failure the instance stays in
                // the set for the next flush.
                ForgetUnsaved(SelectedInstance);
                StatusMessage = $"Đã lưu BoQ '{SelectedInstance.Name}' ({SelectedInstance.LineItems.Count} dòng).{templateSyncMessage}";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Lưu BoQ thất bại: {ex.Message}";
            }
        }

        public void DeleteSelectedInstance()
        {
            if (SelectedInstance == null) return;
            // Kept in a local because reassigning SelectedInstance below changes the property.
            var removed = SelectedInstance;
            var repo = GetRepository();
            try
            {
                // With no repository the database call is skipped, and the instance is still
                // removed from the list and from the unsaved set.
                repo?.DeleteInstance(removed.Id);
            }
            catch (Exception ex)
            {
                StatusMessage = $"Xoá BoQ thất bại: {ex.Message}";
                return;
            }

            Instances.Remove(removed);
            ForgetUnsaved(removed);
            // Selects the first remaining instance, or null when the list is now empty; either way
            // the full setter chain runs.
            SelectedInstance = Instances.FirstOrDefault();
            StatusMessage = "Đã xoá BoQ '" + removed.Name + "'.";
        }

        // ---------------- Recalculate (BoqQuantityService) ----------------

        public async Task RecalculateSelectedAsync()
        {
            if (SelectedInstance == null) return;
            StatusMessage = "Đang tính lại khối lượng...";
            var recalcInstance = SelectedInstance; // chốt instance đang xem trước khi await
            try
            {
                // The argument is evaluated before the first await, so these are recalcInstance's
                // line items; the code after the await uses the captured local in case the
                // selection changed meanwhile.
                var result = await BoqQuantityService.Instance.RecalculateAsync(SelectedInstance.LineItems);
                // Only a recalculation that changed something marks the instance unsaved.
                if (result.UpdatedCount > 0) MarkInstanceUnsaved(recalcInstance);
                RefreshSourceDisplays(recalcInstance); // hiển thị "(trùng)" có thể vừa thay đổi sau tính lại
                // Only the first three warnings are shown; the duplicate-source and empty-source
                // notes are appended only when their counts are above zero.
                StatusMessage = $"Tính lại xong: {result.UpdatedCount} cập nhật, " +
                    $"{result.SkippedManualCount} bỏ qua (đã sửa tay), " +
                    $"{result.SkippedNoSourceCount} chưa gán nguồn, {result.FailedCount} lỗi." +
                    (result.DuplicateSourceLineCount > 0
                        ? $" CHÚ Ý: {result.DuplicateSourceLineCount} dòng dùng TRÙNG nguồn với " +
                          "dòng khác (khối lượng bị tính nhiều lần) - xem các dòng có chữ \"(trùng)\" " +
                          "ở cột Nguồn khối lượng."
                        : "") +
                    (result.ZeroedEmptySourceCount > 0
                        ? $" CHÚ Ý: {result.ZeroedEmptySourceCount} dòng có nguồn rỗng " +
                          "(không còn cấu kiện) nên khối lượng = 0."
                        : "") +
                    (result.Warnings.Count > 0
                        ? " Cảnh báo: " + string.Join(" | ", result.Warnings.Take(3))
                        : "");
            }
            catch (Exception ex)
            {
                StatusMessage = $"Tính lại thất bại: {ex.Message}";
            }
        }

        // ---------------- Gán nguồn khối lượng ----------------

        /// <summary>
        /// Mở hộp chọn nguồn khối lượng cho dòng BoQ. Sau khi người dùng chọn: gán nguồn,
        /// điền mã/tên nếu dòng còn trống rồi tính lại khối lượng ngay -- lỗi tính lại báo
        /// riêng, KHÔNG rollback việc gán nguồn.
        /// </summary>
        public async Task EditSourceRef(BoqLineItem item)
        {
            if (item == null) return;

            var result = SourceRefEditRequested?.Invoke(item);
            if (result == null) return; // huỷ --KHÔNG đụng gì

            // IsResolverContext is listed in NonUserEditLineItemProperties, so toggling it around
            // the swap doesn't mark the instance unsaved by itself; the explicit
            // MarkInstanceUnsaved below does.
            item.IsResolverContext = true;

            // 1 dòng BoQ chỉ 1 nguồn -- ghi đè toàn bộ thay vì Add.
            item.QuantitySourceRefs.Clear();
            item.QuantitySourceRefs.Add(result);
            item.IsResolverContext = false;
            // Recomputes the labels of every line in SelectedInstance, because replacing this
            // line's source can add or clear the "(trùng)" mark on other lines that shared the old
            // or the new source.
            RefreshSourceDisplays(SelectedInstance); // cột "Nguồn khối lượng" phải cập nhật ngay sau khi gán
            MarkInstanceUnsaved(SelectedInstance);

            // Pre-fill mã/tên CHỈ khi dòng BoQ còn trống tương ứng, không ghi đè dữ liệu
            // người dùng đã nhập.
            if (string.IsNullOrWhiteSpace(item.Code) && !string.IsNullOrWhiteSpace(result.NormCodeHint))
                item.Code = result.NormCodeHint;
            if (string.IsNullOrWhiteSpace(item.Description) && !string.IsNullOrWhiteSpace(result.TaskNameHint))
                item.Description = result.TaskNameHint;
            try
            {
                // Recalculates this one line only. UpdatedCount 0 means the source was stored but
                // no quantity came back, and the message then shows up to two warnings or a hint
                // to check the chosen source.
                var calc = await BoqQuantityService.Instance.RecalculateAsync(new[] { item });
                StatusMessage = calc.UpdatedCount > 0
                    ? $"Đã gán nguồn + tính khối lượng cho dòng '{item.Code}': {item.Quantity:N2} {item.Unit}."
                    : $"Đã gán nguồn cho dòng '{item.Code}' nhưng CHƯA tính được khối lượng" +
                      (calc.Warnings.Count > 0 ? $" ({string.Join(" | ", calc.Warnings.Take(2))})" : " - kiểm tra lại Schedule/GroupKey/Recipe đã chọn.");
            }
            catch (Exception ex)
            {
                StatusMessage = $"Đã gán nguồn cho dòng '{item.Code}' nhưng tính khối lượng thất bại: {ex.Message}";
            }
        }

        /// <summary>
        /// Khoá định danh "đây cùng là MỘT nguồn": ScheduleId + GroupKey + MappingId.
        /// </summary>
        internal static string SourceKey(BoqQuantitySourceRef r)
            => $"{r.ScheduleId}\u001F{r.GroupKey}\u001F{r.MappingId}";

        /// <summary>Nhãn ngắn gọn cho 1 dòng BoQ khi cảnh báo trùng nguồn: mã, hoặc mô tả
        /// rút gọn 30 ký tự nếu không có mã.</summary>
        internal static string LineLabel(BoqLineItem item)
        {
            // Example: code " A.1 " gives "A.1"; no code and a 40-character description gives its
            // first 30 characters plus "..."; both empty gives the fixed "(dòng không mã)" label.
            if (!string.IsNullOrWhiteSpace(item.Code)) return item.Code.Trim();
            var desc = (item.Description ?? "").Trim();
            if (desc.Length > 30) desc = desc.Substring(0, 30) + "...";
            return desc.Length > 0 ? desc : "(dòng không mã)";
        }

        /// <summary>"Bảng '&lt;tên Schedule&gt;', nhóm '&lt;GroupKey&gt;', công tác '&lt;mã - tên&gt;'".</summary>
        internal static string DescribeSource(BoqQuantitySourceRef r)
        {
            string scheduleName;
            try
            {
                // A schedule id that is no longer among the ScheduleService definitions gets the
                // "deleted" label, and an exception while reading them gets the "unreadable"
                // label, so a tooltip is still built.
                scheduleName = ScheduleService.Instance.Definitions
                    .FirstOrDefault(d => d.Id == r.ScheduleId)?.Name ?? "(bảng thống kê đã xoá)";
            }
            catch { scheduleName = "(không đọc được bảng thống kê)"; }
            // An empty GroupKey is shown as the default group; when TaskNameHint is blank only
            // NormCodeHint appears, e.g. "AB.1" instead of "AB.1 - name".
            var groupKey = string.IsNullOrEmpty(r.GroupKey) ? "mặc định" : r.GroupKey;
            var norm = string.IsNullOrWhiteSpace(r.TaskNameHint) ? r.NormCodeHint : $"{r.NormCodeHint} - {r.TaskNameHint}";
            return $"Bảng '{scheduleName}', nhóm '{groupKey}', công tác '{norm}'";
        }

        // ---------------- Source display ----------------

        /// <summary>
        /// Tính lại nhãn cột "Nguồn khối lượng" (<c>BoqLineItem.SourceDisplay</c>/
        /// <c>SourceTooltip</c>) cho TOÀN BỘ dòng <paramref name="instance"/> -- gọi khi
        /// chọn instance mới, khi gán/đổi nguồn 1 dòng (EditSourceRef) và sau mỗi lần
        /// "Tính lại" (RecalculateSelectedAsync).
        /// </summary>
        public void RefreshSourceDisplays(BoqInstance? instance)
        {
            // Null happens when nothing is selected, including the call from the setter when the
            // selection is cleared.
            if (instance == null) return;
            try
            {
                // CHỈ đếm trùng nguồn với các nguồn đã gán (có ScheduleId).
                var usersByKey = new Dictionary<string, List<BoqLineItem>>(StringComparer.Ordinal);
                // First pass: map each source key to the distinct lines that use it. Refs without
                // a ScheduleId are skipped, so unassigned refs never count as duplicates of each
                // other.
                foreach (var li in instance.LineItems)
                {
                    foreach (var r in li.QuantitySourceRefs.Where(r => !string.IsNullOrEmpty(r.ScheduleId)))
                    {
                        var key = SourceKey(r);
                        if (!usersByKey.TryGetValue(key, out var users))
                            usersByKey[key] = users = new List<BoqLineItem>();
                        // A line that lists the same source twice is stored once under that key.
                        if (!users.Contains(li)) users.Add(li);
                    }
                }

                // Second pass: a line's label depends on every other line, so labels can only be
                // built after the whole map exists.
                foreach (var li in instance.LineItems)
                {
                    var refs = li.QuantitySourceRefs.Where(r => !string.IsNullOrEmpty(r.ScheduleId)).ToList();
                    if (refs.Count == 0)
                    {
                        li.SourceDisplay = "Gán nguồn...";
                        li.SourceTooltip = "Chưa gán nguồn khối lượng";
                        li.HasDuplicateSource = false;
                        continue;
                    }
                    // TẤT CẢ dòng KHÁC chia sẻ bất kỳ nguồn nào với dòng này.
                    var dups = refs
                        .SelectMany(r => usersByKey[SourceKey(r)])
                        .Where(x => x != li)
                        .Distinct()
                        .ToList();
                    // Example: three refs, the first with NormCodeHint "AB.11", give "AB.11 +2";
                    // if another line shares any of those keys the label becomes "AB.11 +2
                    // (trùng)" and HasDuplicateSource is true. A blank first hint shows "Đã gán".
                    var firstNorm = string.IsNullOrWhiteSpace(refs[0].NormCodeHint) ? "Đã gán" : refs[0].NormCodeHint;
                    var baseText = refs.Count > 1 ? $"{firstNorm} +{refs.Count - 1}" : firstNorm;
                    li.HasDuplicateSource = dups.Count > 0;
                    li.SourceDisplay = dups.Count > 0 ? $"{baseText} (trùng)" : baseText;
                    // The tooltip lists every assigned source, then up to eight other lines by
                    // LineLabel, followed by ", ..." when there are more.
                    li.SourceTooltip = "Nguồn: " + string.Join("\n", refs.Select(DescribeSource))
                        + (dups.Count > 0 ? "\n\nTRÙNG NGUỒN với dòng: " + string.Join(", ", dups.Take(8).Select(LineLabel)) + (dups.Count > 8 ? ", ..." : "") + ". Khối lượng bị tính nhiều lần." : "")
                        + "\n\nBấm để đổi nguồn.";
                }
            }
            catch (Exception ex)
            {
                // Hiển thị là phụ (không ảnh hưởng dữ liệu BoQ) - log lỗi thay vì swallow im lặng.
                App.WriteErrorLog("BoqPanelVM.RefreshSourceDisplays", ex);
            }
        }

        // ---------------- Bid packages + bidders ----------------

        private void RefreshBidPackages()
        {
            ClearRemovedBidderUndo(); // package/instance đổi -> không còn "lùi" được từ state của instance trước
            BidPackages.Clear();
            // Reset before reloading; SelectBidPackageAfterLoad selects a package again if any
            // were loaded.
            SelectedBidPackage = null;
            if (SelectedInstance == null) return;

            var repo = GetRepository();
            // Without a repository the list stays empty and no status is set.
            if (repo == null) return;

            try
            {
                foreach (var pkg in repo.LoadBidPackagesForInstance(SelectedInstance.Id, true))
                    BidPackages.Add(pkg);
            }
            catch (Exception ex)
            {
                StatusMessage = $"Tải danh sách gói thầu thất bại: {ex.Message}";
            }
            // Also runs after a load error, selecting from whatever packages were added before the
            // failure.
            SelectBidPackageAfterLoad();
        }

        /// <summary>
        /// Tạo gói thầu MỚI cho BoQ đang chọn; tên mặc định "Gói thầu - &lt;tên BoQ&gt;",
        /// người dùng đổi được qua hộp nhập tên.
        /// </summary>
        public void CreateBidPackage()
        {
            if (SelectedInstance == null) return;
            var suggested = "Gói thầu - " + SelectedInstance.Name;
            // As in CreateFromTemplate, a null answer or no subscriber falls back to the suggested
            // name.
            var typed = NamePromptRequested?.Invoke(suggested) ?? suggested;
            var pkg = new BoqBidPackage
            {
                BoqInstanceId = SelectedInstance.Id,
                Name = typed,
            };
            BidPackages.Add(pkg);
            SelectedBidPackage = pkg;
            // Marks only the project dirty, not the instance; the package is written by
            // SaveSelectedBidPackage or by the flush, which saves all of BidPackages.
            MarkProjectDirty();
            StatusMessage = $"Đã tạo gói thầu '{pkg.Name}' - bấm \"Lưu gói thầu\" để ghi vào project.";
        }

        /// <summary>
        /// Thêm nhà thầu vào gói đang chọn; tên để trống coi như huỷ, tên trùng (không phân
        /// biệt hoa thường) trong cùng gói bị từ chối.
        /// </summary>
        public void AddBidder()
        {
            if (SelectedBidPackage == null) return;

            var name = BidderNamePromptRequested?.Invoke("Nhà thầu mới");
            // Null, empty or whitespace from the prompt, or no subscriber, cancels.
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();

            // Example: an existing bidder " ABC " and a typed "abc" match after trimming and
            // case-insensitive comparison, so the new name is rejected.
            if (SelectedBidPackage.Bidders.Any(b =>
                string.Equals((b.Name ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase)))
            {
                StatusMessage = $"Gói thầu đã có nhà thầu tên '{name}' - hãy đặt tên khác (vd thêm tên viết tắt hoặc mã số thuế).";
                return;
            }

            SelectedBidPackage.Bidders.Add(new BoqBidder
            {
                BidPackageId = SelectedBidPackage.Id,
                Name = name,
            });
            MarkProjectDirty();
            StatusMessage = $"Đã thêm nhà thầu '{name}' - bấm \"Lưu gói thầu\" để ghi vào project.";
        }

        // ---------------- Undo xoá nhà thầu ----------------
        // Giữ lịch sử các nhà thầu vừa xoá trong phiên làm việc (Stack, LIFO); mất khi đổi
        // BoqInstance hoặc tải lại danh sách gói thầu.

        private sealed class RemovedBidderEntry
        {
            public BoqBidPackage Package = null!;
            public BoqBidder Bidder = null!;
            /// <summary>
            /// The bidder's position in Package.Bidders at removal, used to put it back in the same
            /// place.
            /// </summary>
            public int Index;
            /// <summary>
            /// The submission found in the database at removal; null if there was none or the
            /// lookup failed.
            /// </summary>
            public BoqBidSubmission? Submission;
        }

        /// <summary>
        /// LIFO, so each undo restores the most recent removal first; cleared whenever bid packages
        /// are reloaded.
        /// </summary>
        private readonly Stack<RemovedBidderEntry> _removedBidders = new();
        /// <summary>
        /// For the undo button; each push, pop and non-empty clear raises its change notification.
        /// </summary>
        public bool CanUndoRemoveBidder => _removedBidders.Count > 0;

        private void ClearRemovedBidderUndo()
        {
            // Skips the notification when nothing was stored.
            if (_removedBidders.Count == 0) return;
            _removedBidders.Clear();
            OnPropertyChanged(nameof(CanUndoRemoveBidder));
        }

        /// <summary>
        /// Xoá 1 nhà thầu khỏi gói đang chọn (báo giá đã nhập bị xoá khi lưu gói). Hỏi xác
        /// nhận trước (nêu rõ nếu nhà thầu đã có báo giá) và ghi lại để hoàn tác được.
        /// </summary>
        public void RemoveBidder(BoqBidder? bidder)
        {
            if (SelectedBidPackage == null || bidder == null) return;
            var pkg = SelectedBidPackage;

            // Truy báo giá ĐANG LƯU trong DB (nếu có) trước, để lời hỏi xác nhận nêu rõ
            // "đã có báo giá nhập lúc ...".
            BoqBidSubmission? existingSubmission = null;
            // A lookup failure is logged and treated as "no submission", so the plain confirmation
            // is shown and the undo entry carries no submission.
            try { existingSubmission = GetRepository()?.LoadSubmissionForBidder(pkg.Id, bidder.Id); }
            catch (Exception ex) { App.WriteErrorLog("BoqPanelVM.RemoveBidder/LoadSubmission", ex); }

            var msg = existingSubmission != null
                ? $"Xoá nhà thầu '{bidder.Name}'?\n\nNhà thầu này ĐÃ CÓ báo giá (nhập lúc {FormatLocal(existingSubmission.ImportedAtUtc)}, " +
                  $"file '{Path.GetFileName(existingSubmission.SourceFilePath)}'). Báo giá sẽ bị xoá khi lưu gói thầu.\n\n" +
                  "Có thể lấy lại bằng nút \"Hoàn tác xoá\" hoặc Ctrl+Z trong phiên làm việc này."
                : $"Xoá nhà thầu '{bidder.Name}'?\n\nCó thể lấy lại bằng nút \"Hoàn tác xoá\" hoặc Ctrl+Z trong phiên làm việc này.";
            if (!Confirm(msg, "Xoá nhà thầu")) return;

            // Looked up after the dialog because the collection can change while it is open.
            var idx = pkg.Bidders.IndexOf(bidder);
            if (idx < 0) return; // biến mất giữa lúc mở hộp thoại
            pkg.Bidders.RemoveAt(idx);
            if (SelectedBidder == bidder) SelectedBidder = null;

            _removedBidders.Push(new RemovedBidderEntry
            {
                Package = pkg,
                Bidder = bidder,
                Index = idx,
                Submission = existingSubmission,
            });
            OnPropertyChanged(nameof(CanUndoRemoveBidder));
            // In-memory only; the database keeps the bidder until the package is saved.
            MarkProjectDirty();

            StatusMessage = $"Đã xoá nhà thầu '{bidder.Name}'" +
                (existingSubmission != null ? " (kèm báo giá)" : "") +
                ". Bấm \"Hoàn tác xoá\" hoặc Ctrl+Z để lấy lại; bấm \"Lưu gói thầu\" để ghi.";
        }

        /// <summary>
        /// Hoàn tác lần xoá nhà thầu gần nhất: trả nhà thầu về đúng vị trí trong gói (nếu gói
        /// còn trong danh sách) và ghi lại báo giá đã xoá nếu DB không còn.
        /// </summary>
        public void UndoRemoveBidder()
        {
            if (_removedBidders.Count == 0) return;
            // The entry is popped before the checks, so an undo that fails below is discarded
            // rather than kept for a retry.
            var entry = _removedBidders.Pop();
            OnPropertyChanged(nameof(CanUndoRemoveBidder));

            // Reference check against the current list; a package that has left the list can't be
            // restored into.
            if (!BidPackages.Contains(entry.Package))
            {
                StatusMessage = $"Không hoàn tác được: gói thầu chứa nhà thầu '{entry.Bidder.Name}' không còn trong danh sách.";
                return;
            }
            if (SelectedBidPackage != entry.Package) SelectedBidPackage = entry.Package;

            var bidders = entry.Package.Bidders;
            // A bidder with the same Id already in the package blocks the insert, so it is never
            // added twice.
            if (bidders.Any(b => b.Id == entry.Bidder.Id))
            {
                StatusMessage = $"Nhà thầu '{entry.Bidder.Name}' đã có trong gói thầu.";
                return;
            }
            // Math.Min clamps the saved position: a bidder removed at index 4 from a package that
            // now has 2 bidders goes in at index 2, the end.
            bidders.Insert(Math.Min(entry.Index, bidders.Count), entry.Bidder);
            SelectedBidder = entry.Bidder;
            MarkProjectDirty();

            var submissionNote = "";
            if (entry.Submission != null)
            {
                var repo = GetRepository();
                try
                {
                    // Writes back only when the database no longer holds a submission for this
                    // bidder; the package, now holding the bidder again, is saved before the
                    // submission.
                    if (repo != null && repo.LoadSubmissionForBidder(entry.Package.Id, entry.Bidder.Id) == null)
                    {
                        repo.SaveBidPackage(entry.Package);
                        repo.SaveSubmission(entry.Submission);
                        submissionNote = " Đã ghi lại gói thầu và báo giá vào dự án.";
                    }
                    else
                    {
                        submissionNote = " Báo giá của nhà thầu vẫn còn nguyên.";
                    }
                }
                catch (Exception ex)
                {
                    App.WriteErrorLog("BoqPanelVM.UndoRemoveBidder", ex);
                    submissionNote = " Nhưng ghi lại báo giá lỗi: " + ex.Message;
                }
            }
            StatusMessage = $"Đã hoàn tác xoá nhà thầu '{entry.Bidder.Name}'." + submissionNote;
        }

        private static string FormatLocal(DateTime utc)
        {
            // SpecifyKind stamps the value as UTC without shifting it, so a value read back with
            // Kind Unspecified still converts; ToLocalTime then applies the machine's offset.
            var normalized = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
            normalized = normalized.ToLocalTime();
            return normalized.ToString("dd/MM/yyyy HH:mm");
        }

        public void SaveSelectedBidPackage()
        {
            if (SelectedBidPackage == null) return;
            var repo = GetRepository();
            if (repo == null)
            {
                StatusMessage = "Chưa mở dự án - không thể lưu.";
                return;
            }

            try
            {
                // Unlike instance saves this doesn't touch the unsaved set; every flush saves all
                // packages anyway.
                repo.SaveBidPackage(SelectedBidPackage);
                StatusMessage = $"Đã lưu gói thầu '{SelectedBidPackage.Name}' ({SelectedBidPackage.Bidders.Count} nhà thầu).";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Lưu gói thầu thất bại: {ex.Message}";
            }
        }

        // ---------------- Tender export ----------------

        /// <summary>
        /// Xuất Excel hồ sơ mời thầu cho mọi nhà thầu trong gói đang chọn
        /// (<c>BoqTenderExcelExportService</c>), rồi lưu lại trạng thái phát hành vào project.
        /// </summary>
        public void ExportSelectedBidPackage()
        {
            if (SelectedInstance == null || SelectedBidPackage == null) return;

            var folder = ExportFolderPickRequested?.Invoke();
            // A null or blank folder, including no subscriber, counts as cancel.
            if (string.IsNullOrWhiteSpace(folder)) return; // người dùng huỷ picker

            var service = new BoqTenderExcelExportService();
            BoqTenderExportResult result;
            try
            {
                // Only an exception aborts here; per-bidder failures come back as FailedCount and
                // warnings.
                result = service.ExportBidPackage(SelectedInstance, SelectedBidPackage, folder);
            }
            catch (Exception ex)
            {
                StatusMessage = $"Xuất Excel thất bại: {ex.Message}";
                return;
            }

            StatusMessage = $"Xuất Excel: {result.SuccessCount} thành công, {result.FailedCount} lỗi." +
                (result.Warnings.Count > 0 ? " Cảnh báo: " + string.Join(" | ", result.Warnings.Take(3)) : "");

            // After the export both the instance and the package are saved again; a failure here
            // is appended to the export summary instead of replacing it.
            var repo = GetRepository();
            if (repo != null)
            {
                try
                {
                    repo.SaveInstance(SelectedInstance);
                    repo.SaveBidPackage(SelectedBidPackage);
                }
                catch (Exception ex)
                {
                    StatusMessage += $" (Lưu trạng thái phát hành thất bại: {ex.Message})";
                }
            }
        }

        /// <summary>
        /// Nhập báo giá của nhà thầu từ file Excel vào gói đang chọn. Tự chọn nhà thầu theo
        /// mã nhà thầu trong file (có xác nhận nếu khác dòng đang chọn hoặc nếu sẽ thay báo
        /// giá đã có).
        /// </summary>
        public void ImportBidSubmission()
        {
            if (SelectedInstance == null || SelectedBidPackage == null) return;

            var path = ImportFilePickRequested?.Invoke();
            if (string.IsNullOrWhiteSpace(path)) return; // người dùng huỷ

            var service = new BoqTenderExcelImportService();
            BoqBidImportResult result;
            try
            {
                // Exceptions and rejected files are reported separately: an exception aborts with
                // its message, while a result without Success or without a Submission shows
                // FatalError.
                result = service.ImportBidSubmission(SelectedInstance, SelectedBidPackage, path);
            }
            catch (Exception ex)
            {
                StatusMessage = $"Import thất bại: {ex.Message}";
                return;
            }

            if (!result.Success || result.Submission == null)
            {
                StatusMessage = $"Import BỊ TỪ CHỐI: {result.FatalError}";
                return;
            }
            var submission = result.Submission;
            var pkg = SelectedBidPackage;

            // Tìm nhà thầu trong gói có Id khớp mã nhà thầu trong file; khác dòng đang chọn
            // thì hỏi xác nhận trước khi nhập.
            var matchedBidder = pkg.Bidders.FirstOrDefault(b => b.Id == submission.BidderId);
            var matchedName = matchedBidder?.Name ?? submission.BidderId;
            // With no bidder selected, the import goes ahead without this confirmation.
            if (SelectedBidder != null && SelectedBidder.Id != submission.BidderId)
            {
                if (!Confirm($"File '{Path.GetFileName(path)}' được phát hành cho nhà thầu '{matchedName}' " +
                             $"(theo mã nhà thầu ghi trong file), nhưng dòng đang chọn là '{SelectedBidder.Name}'.\n\n" +
                             $"Nhập báo giá này cho nhà thầu '{matchedName}'?",
                             "Nhập báo giá"))
                {
                    StatusMessage = $"Đã huỷ nhập: file là của '{matchedName}', không phải '{SelectedBidder.Name}'.";
                    return;
                }
            }

            // Chống đè báo giá đã có mà không hỏi.
            var repoForCheck = GetRepository();
            BoqBidSubmission? existing = null;
            // Without a repository no existing submission is looked up and nothing is saved below,
            // yet the summary is still shown.
            if (repoForCheck != null)
            {
                // A lookup failure is logged and treated as "no existing submission", so no
                // replace confirmation is asked.
                try { existing = repoForCheck.LoadSubmissionForBidder(pkg.Id, submission.BidderId); }
                catch (Exception ex) { App.WriteErrorLog("BoqPanelVM.ImportBidSubmission/LoadExisting", ex); }
            }
            if (existing != null)
            {
                if (!Confirm($"Nhà thầu '{matchedName}' đã có báo giá (nhập lúc {FormatLocal(existing.ImportedAtUtc)}, " +
                             $"file '{Path.GetFileName(existing.SourceFilePath)}').\n\n" +
                             $"Thay bằng báo giá trong file '{Path.GetFileName(path)}'?",
                             "Thay báo giá"))
                {
                    StatusMessage = $"Đã huỷ nhập: giữ nguyên báo giá cũ của '{matchedName}'.";
                    return;
                }
            }

            if (repoForCheck != null)
            {
                try
                {
                    if (existing != null) submission.Id = existing.Id; // giữ nguyên id row cũ
                    // Lỗi tính giá sau hiệu chỉnh không chặn việc lưu báo giá -- ghi thành cảnh báo.
                    try
                    {
                        // The breakdown is computed only when a repository exists and is stored on
                        // the submission before saving; its failure becomes an Error-severity
                        // warning instead of blocking the save.
                        submission.EvaluationBreakdown = new BoqBidComparisonService()
                            .ComputeBreakdown(SelectedInstance!, submission);
                    }
                    catch (Exception ex)
                    {
                        App.WriteErrorLog("BoqPanelVM.ImportBidSubmission/ComputeBreakdown", ex);
                        submission.ValidationWarnings.Add(new BoqBidValidationWarning
                        {
                            Severity = BoqBidValidationSeverity.Error,
                            Message = $"Không tính được giá dự thầu sau hiệu chỉnh: {ex.Message}. Bấm \"Tính lại\" ở bảng So sánh giá.",
                        });
                    }
                    repoForCheck.SaveSubmission(submission);
                }
                catch (Exception ex)
                {
                    StatusMessage = $"Import thành công nhưng lưu vào project thất bại: {ex.Message}";
                    return;
                }
            }

            var resolvedBidderName = matchedName;
            if (matchedBidder != null)
                SelectedBidder = matchedBidder;
            var cultureVi = System.Globalization.CultureInfo.GetCultureInfo("vi-VN");
            var blockCount = submission.ValidationWarnings.Count(w => w.Severity == BoqBidValidationSeverity.Error);
            var warningCount = submission.WarningCount;
            var missing = result.MissingPriceLineCodes;
            var statusBuilder = new System.Text.StringBuilder();
            statusBuilder.Append($"Đã nhập báo giá của '{resolvedBidderName}': nhận {result.ReceivedLineCount} dòng");
            if (missing.Count > 0)
            {
                statusBuilder.Append($"; THIẾU GIÁ {missing.Count} dòng ({string.Join(", ", missing.Take(8))}");
                statusBuilder.Append(missing.Count > 8 ? ", ...)" : ")");
            }
            // Example: 5 Error warnings and 3 missing-price codes give 5 − 3 − 1 = 1 other error;
            // with no missing codes nothing extra is subtracted, and Math.Max keeps the count at
            // zero or above.
            var otherBlocks = Math.Max(0, blockCount - missing.Count - (missing.Count > 0 ? 1 : 0));
            if (otherBlocks > 0)
                statusBuilder.Append($"; {otherBlocks} lỗi khác");
            if (warningCount > 0)
                statusBuilder.Append($"; {warningCount} lưu ý");
            statusBuilder.Append('.');
            if (submission.EvaluationBreakdown != null)
            {
                // Cùng 1 con số với cột "Giá dự thầu (G)" ở bảng "So sánh giá".
                var breakdown = submission.EvaluationBreakdown;
                // Counts only auto-detected corrections; the vi-VN culture groups thousands with
                // dots, so 1234567 shows as "1.234.567".
                var correctionCount = breakdown.ErrorCorrections.Count(c => c.IsAutoDetected);
                statusBuilder.Append($" Giá dự thầu sau hiệu chỉnh: {breakdown.BasePriceG.ToString("N0", cultureVi)} đ");
                if (correctionCount > 0) statusBuilder.Append($" ({correctionCount} chỗ tự sửa lỗi số học)");
                statusBuilder.Append('.');
            }
            if (blockCount > 0 || warningCount > 0)
                statusBuilder.Append(" Xem chi tiết ở bảng So sánh giá trước khi dùng kết quả.");
            StatusMessage = statusBuilder.ToString();
        }

        // ---------------- Classification tree ----------------

        public string? SelectedClassificationNodeId { get; private set; }
        /// <summary>
        /// Only CUSTOM instances allow tree edits; the tree-editing methods and the node-id sync
        /// handler return early otherwise.
        /// </summary>
        public bool CanEditClassificationTree => SelectedInstance?.StandardCode == BoqStandardCode.CUSTOM;
        /// <summary>
        /// Reaches repository loads and new instances through CurrentProjectId.
        /// </summary>
        private const string StandaloneBoqProjectId = "__boq_standalone__";
        /// <summary>
        /// Number of blank rows SeedInitialBlankRowsIfEmpty adds to an instance with no lines.
        /// </summary>
        private const int InitialBlankRowCount = 5;
        /// <summary>
        /// Rebuilt from SelectedInstance.ClassificationTree by RebuildClassificationTree after
        /// every tree change.
        /// </summary>
        public ObservableCollection<BoqClassificationTreeNodeVM> ClassificationTreeRoots { get; } = new();
        /// <summary>
        /// Flattened tree for a picker: the first entry has Id "" for "unclassified", followed by
        /// the nodes in depth-first order with indented labels.
        /// </summary>
        public ObservableCollection<BoqClassificationNodeOption> ClassificationNodeOptions { get; } = new();

        private ICollectionView? _lineItemsView;
        /// <summary>
        /// The default collection view of the selected instance's LineItems, with FilterLineItem
        /// attached; null when nothing is selected.
        /// </summary>
        public ICollectionView? LineItemsView
        {
            get => _lineItemsView;
            private set => SetProperty(ref _lineItemsView, value);
        }

        /// <summary>
        /// Display copy of a node; edits go to BoqClassificationNode and reach these objects only
        /// through a rebuild.
        /// </summary>
        public sealed class BoqClassificationTreeNodeVM
        {
            public string Id { get; set; } = "";
            public string Code { get; set; } = "";
            public string Name { get; set; } = "";
            public string Unit { get; set; } = "";
            /// <summary>
            /// Example: Unit "m3" gives " (m3)"; a blank unit gives an empty string.
            /// </summary>
            public string UnitDisplay => string.IsNullOrWhiteSpace(Unit) ? "" : $" ({Unit})";
            public ObservableCollection<BoqClassificationTreeNodeVM> Children { get; } = new();
        }
        public sealed class BoqClassificationNodeOption
        {
            public string Id { get; set; } = "";
            public string Display { get; set; } = "";
        }

        /// <summary>
        /// Ids of the selected node and all of its descendants; null means no filter.
        /// </summary>
        private HashSet<string>? _classificationFilterNodeIds;

        /// <summary>
        /// New nodes go under the node selected through SetClassificationFilter, or at root when
        /// none is selected; Order = current count puts them after the existing nodes. Each change
        /// is rebuilt and saved at once.
        /// </summary>
        public void AddClassificationNode(string code, string name, string unit)
        {
            if (SelectedInstance == null || !CanEditClassificationTree) return;
            // A blank name is ignored; code and unit may be empty, and null becomes empty.
            if (string.IsNullOrWhiteSpace(name)) return;

            var node = new BoqClassificationNode
            {
                Code = code?.Trim() ?? "",
                Name = name.Trim(),
                Unit = unit?.Trim() ?? "",
                ParentId = SelectedClassificationNodeId,
                TemplateId = SelectedInstance.Id,
                Order = SelectedInstance.ClassificationTree.Count,
            };
            SelectedInstance.ClassificationTree.Add(node);
            RebuildClassificationTree();
            AutoSaveClassificationTree();
        }

        public void EditClassificationNode(string nodeId, string code, string name, string unit)
        {
            if (SelectedInstance == null || !CanEditClassificationTree) return;
            var node = FindClassificationNode(nodeId);
            if (node == null || string.IsNullOrWhiteSpace(name)) return;

            node.Code = code?.Trim() ?? "";
            node.Name = name.Trim();
            node.Unit = unit?.Trim() ?? "";

            // Lines classified under this node are overwritten with its code, name and unit, so
            // text typed into those lines is replaced.
            foreach (var line in SelectedInstance.LineItems.Where(li => li.ClassificationNodeId == nodeId))
            {
                line.Code = node.Code;
                line.Description = node.Name;
                line.Unit = node.Unit;
            }
            RebuildClassificationTree();
            AutoSaveClassificationTree();
        }

        public void DeleteClassificationNode(string nodeId)
        {
            if (SelectedInstance == null || !CanEditClassificationTree) return;
            var node = FindClassificationNode(nodeId);
            if (node == null) return;

            var toRemove = new HashSet<string>();
            // Collects the node and all its descendants; when HashSet.Add returns false for an id
            // already seen, recursion stops there, so a ParentId cycle can't loop forever.
            void Collect(string id)
            {
                if (!toRemove.Add(id)) return;
                foreach (var child in SelectedInstance.ClassificationTree.Where(n => n.ParentId == id).ToList())
                    Collect(child.Id);
            }
            Collect(nodeId);

            SelectedInstance.ClassificationTree.RemoveAll(n => toRemove.Contains(n.Id));
            // Affected lines become unclassified (""), matching the "(Chưa phân loại)" option;
            // their code and description stay as they are, because FindClassificationNode returns
            // null for "".
            foreach (var line in SelectedInstance.LineItems.Where(li => toRemove.Contains(li.ClassificationNodeId ?? "")))
                line.ClassificationNodeId = "";

            // Clears the filter if it pointed into the removed branch, which also refreshes the
            // view; the rebuild below clears it again anyway.
            if (SelectedClassificationNodeId != null && toRemove.Contains(SelectedClassificationNodeId))
                SetClassificationFilter(null);

            RebuildClassificationTree();
            AutoSaveClassificationTree();
        }

        // ---------------- Selection state persistence ----------------

        private static string? SelectionStatePath
        {
            get
            {
                // Null when there is no project context, which makes both loading and saving the
                // selection a no-op.
                var ctx = ProjectContext.Current;
                return ctx == null
                    ? null
                    : Path.Combine(ctx.WorkingFolder, "Setting", "BoQ", "BoqSelection.json");
            }
        }

        private static readonly JsonSerializerOptions SelectionJsonOpts = new() { WriteIndented = true };

        /// <summary>
        /// Called after every tree change. It doesn't add to the unsaved set; the flush saves
        /// SelectedInstance in any case.
        /// </summary>
        private void AutoSaveClassificationTree()
        {
            if (SelectedInstance == null) return;
            var repo = GetRepository();
            if (repo == null) return;
            try
            {
                repo.SaveInstance(SelectedInstance);
            }
            catch (Exception)
            {
                // Silent fail — không block UI
            }
        }

        /// <summary>
        /// Lọc lưới dòng BoQ theo node phân loại đã chọn (kể cả mọi node con);
        /// <c>null</c>/rỗng = bỏ lọc.
        /// </summary>
        public void SetClassificationFilter(string? nodeId)
        {
            SelectedClassificationNodeId = string.IsNullOrEmpty(nodeId) ? null : nodeId;
            OnPropertyChanged(nameof(SelectedClassificationNodeId));

            // A non-empty id with no selected instance also clears the set, though
            // SelectedClassificationNodeId keeps the id.
            if (string.IsNullOrEmpty(nodeId) || SelectedInstance == null)
            {
                _classificationFilterNodeIds = null;
            }
            else
            {
                // Children are grouped by ParentId once; the lookup returns an empty sequence for
                // an id with no children. Example: tree A > B > C filtered on A gives {A, B, C},
                // filtered on C gives {C}.
                var childrenByParent = SelectedInstance.ClassificationTree
                    .Where(n => !string.IsNullOrEmpty(n.ParentId))
                    .ToLookup(n => n.ParentId!);
                var set = new HashSet<string>();
                void Collect(string id)
                {
                    if (!set.Add(id)) return;
                    foreach (var c in childrenByParent[id])
                        Collect(c.Id);
                }
                Collect(nodeId);
                _classificationFilterNodeIds = set;
            }
            // Refreshing applies the new set at once; live filtering alone only re-evaluates rows
            // whose watched properties change.
            SafeRefreshLineItemsView();
        }

        /// <summary>
        /// ICollectionView.Refresh() không được gọi khi lưới đang thêm/sửa dòng -- lúc đó
        /// hoãn lại tới khi Dispatcher rảnh.
        /// </summary>
        private void SafeRefreshLineItemsView()
        {
            if (LineItemsView == null) return;
            // Retries at Background priority, so the refresh waits until the grid leaves add or
            // edit mode, queuing itself again if it is still editing.
            if (LineItemsView is IEditableCollectionView eve && (eve.IsAddingNew || eve.IsEditingItem))
            {
                Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(SafeRefreshLineItemsView));
                return;
            }
            LineItemsView.Refresh();
        }

        private bool FilterLineItem(object obj)
        {
            // Objects other than BoqLineItem always pass.
            if (_classificationFilterNodeIds == null) return true;
            if (obj is not BoqLineItem line) return true;
            // A null ClassificationNodeId is compared as "".
            if (_classificationFilterNodeIds.Contains(line.ClassificationNodeId ?? "")) return true;

            // Dòng trống cuối cùng luôn hiện bất kể filter là gì.
            var items = SelectedInstance?.LineItems;
            // Without this exemption the trailing blank row, which has no classification, would be
            // filtered out, and no new line could be typed while a filter is active.
            if (items != null && items.Count > 0 && items[^1] == line
                && string.IsNullOrWhiteSpace(line.Code) && string.IsNullOrWhiteSpace(line.Description))
                return true;

            return false;
        }

        private void OnLineItemsCollectionChangedForClassification(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Re-subscribing with -= then += keeps a single subscription per item even if the same
            // item is added again.
            if (e.NewItems != null)
                foreach (BoqLineItem item in e.NewItems)
                {
                    item.PropertyChanged -= OnLineItemClassificationNodeIdChanged;
                    item.PropertyChanged += OnLineItemClassificationNodeIdChanged;
                }
            if (e.OldItems != null)
                foreach (BoqLineItem item in e.OldItems)
                    item.PropertyChanged -= OnLineItemClassificationNodeIdChanged;
        }

        private void OnLineItemClassificationNodeIdChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Choosing a node copies its code, name and unit into the line; "" or an unknown id
            // leaves the line unchanged.
            if (e.PropertyName != nameof(BoqLineItem.ClassificationNodeId)) return;
            if (sender is not BoqLineItem item) return;
            if (SelectedInstance == null) return;
            if (!CanEditClassificationTree) return;

            var node = FindClassificationNode(item.ClassificationNodeId);
            if (node == null) return;
            item.Code = node.Code;
            item.Description = node.Name;
            item.Unit = node.Unit;
        }

        public BoqClassificationNode? FindClassificationNode(string? nodeId)
        {
            if (string.IsNullOrEmpty(nodeId) || SelectedInstance == null) return null;
            // Linear search; null for a null or empty id and when nothing is selected.
            return SelectedInstance.ClassificationTree.FirstOrDefault(n => n.Id == nodeId);
        }

        // ---------------- Classification-tree manager ----------------

        private void RebuildClassificationTree()
        {
            // Detaches from the previously synced instance only when the selection really moved; a
            // reselected instance relies on the -=/+= pairs below.
            if (_classificationLineItemsSyncedInstance != null
                && _classificationLineItemsSyncedInstance != SelectedInstance)
            {
                _classificationLineItemsSyncedInstance.LineItems.CollectionChanged -= OnLineItemsCollectionChangedForClassification;
                foreach (var item in _classificationLineItemsSyncedInstance.LineItems)
                    item.PropertyChanged -= OnLineItemClassificationNodeIdChanged;
            }
            _classificationLineItemsSyncedInstance = SelectedInstance;

            ClassificationTreeRoots.Clear();
            ClassificationNodeOptions.Clear();
            // Placeholder option with Id "" so the picker can show unclassified lines.
            ClassificationNodeOptions.Add(new BoqClassificationNodeOption { Id = "", Display = "(Chưa phân loại)" });
            _classificationFilterNodeIds = null;
            // Every rebuild clears the filter and the selected node, including the rebuilds after
            // add, edit and delete.
            SelectedClassificationNodeId = null;
            OnPropertyChanged(nameof(SelectedClassificationNodeId));
            OnPropertyChanged(nameof(CanEditClassificationTree));

            if (SelectedInstance == null)
            {
                LineItemsView = null;
                return;
            }

            SelectedInstance.LineItems.CollectionChanged -= OnLineItemsCollectionChangedForClassification;
            SelectedInstance.LineItems.CollectionChanged += OnLineItemsCollectionChangedForClassification;
            foreach (var item in SelectedInstance.LineItems)
            {
                item.PropertyChanged -= OnLineItemClassificationNodeIdChanged;
                item.PropertyChanged += OnLineItemClassificationNodeIdChanged;
            }

            // Two passes: VMs are created for all nodes first, so a child listed before its parent
            // can still be attached.
            var vmById = new Dictionary<string, BoqClassificationTreeNodeVM>();
            foreach (var node in SelectedInstance.ClassificationTree)
                vmById[node.Id] = new BoqClassificationTreeNodeVM
                    { Id = node.Id, Code = node.Code, Name = node.Name, Unit = node.Unit };

            // Nodes whose ParentId is empty or not found become roots. Example: A (Order 0), B
            // (Order 1, parent A), C (Order 2, parent missing) give roots A and C, with B under A.
            foreach (var node in SelectedInstance.ClassificationTree.OrderBy(n => n.Order))
            {
                var vm = vmById[node.Id];
                if (!string.IsNullOrEmpty(node.ParentId) && vmById.TryGetValue(node.ParentId, out var parent))
                    parent.Children.Add(vm);
                else
                    ClassificationTreeRoots.Add(vm);
            }

            AddOptionsRecursive(ClassificationTreeRoots, 0);

            // Live filtering: dòng được lọc lại khi ClassificationNodeId/Code/Description đổi.
            LineItemsView = CollectionViewSource.GetDefaultView(SelectedInstance.LineItems);
            // GetDefaultView returns the view shared by every binding to this collection through
            // its default view, so the filter applies there too; the same view comes back on the
            // next rebuild and gets its Filter set again.
            LineItemsView.Filter = FilterLineItem;
            // Live filtering re-runs FilterLineItem for an item when the listed properties change;
            // Code and Description are included because the trailing-blank exemption depends on
            // them.
            if (LineItemsView is ICollectionViewLiveShaping live && live.CanChangeLiveFiltering)
            {
                live.LiveFilteringProperties.Clear();
                live.LiveFilteringProperties.Add(nameof(BoqLineItem.ClassificationNodeId));
                live.LiveFilteringProperties.Add(nameof(BoqLineItem.Code));
                live.LiveFilteringProperties.Add(nameof(BoqLineItem.Description));
                live.IsLiveFiltering = true;
            }
        }

        private void AddOptionsRecursive(IEnumerable<BoqClassificationTreeNodeVM> nodes, int depth)
        {
            foreach (var node in nodes)
            {
                // Example: depth 0 gives "A.1 - Name"; depth 2 gives four spaces, "└ ", then the
                // same text.
                var indent = depth == 0 ? "" : new string(' ', depth * 2) + "└ ";
                var display = string.IsNullOrWhiteSpace(node.Code)
                    ? node.Name
                    : $"{node.Code} - {node.Name}";
                ClassificationNodeOptions.Add(new BoqClassificationNodeOption
                    { Id = node.Id, Display = indent + display });
                AddOptionsRecursive(node.Children, depth + 1);
            }
        }

        // ---------------- Selection restore ----------------

        private void RestoreSelection()
        {
            // Prefers the instance saved in the selection file; a missing file, bad JSON or an
            // unknown id falls back to the first instance.
            if (Instances.Count == 0) return;

            var state = LoadSelectionState();
            var instance = string.IsNullOrEmpty(state?.InstanceId)
                ? null
                : Instances.FirstOrDefault(i => i.Id == state.InstanceId);
            instance ??= Instances[0];

            // Kept in a field because the package is selected deep inside the setter chain; the
            // finally clears it even if the setter throws, so later selections start at the first
            // package.
            _bidPackageIdToRestore = state?.BidPackageId;
            try
            {
                SelectedInstance = instance; // -> RefreshBidPackages() -> SelectBidPackageAfterLoad()
            }
            finally
            {
                _bidPackageIdToRestore = null;
            }
        }

        private void SelectBidPackageAfterLoad()
        {
            if (BidPackages.Count == 0) return;
            var pkg = string.IsNullOrEmpty(_bidPackageIdToRestore)
                ? null
                : BidPackages.FirstOrDefault(p => p.Id == _bidPackageIdToRestore);
            // A missing or unknown saved id falls back to the first package.
            SelectedBidPackage = pkg ?? BidPackages[0];
        }

        private void SaveSelectionState()
        {
            var path = SelectionStatePath;
            if (path == null) return;

            try
            {
                // Only the two ids are written, as indented JSON; the folder is created on demand.
                var state = new BoqSelectionState
                {
                    InstanceId = SelectedInstance?.Id,
                    BidPackageId = SelectedBidPackage?.Id,
                };
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, JsonSerializer.Serialize(state, SelectionJsonOpts));
            }
            catch (Exception)
            {
                // Không ghi được lựa chọn thì bỏ qua, không chặn thao tác của người dùng.
            }
        }

        private static BoqSelectionState? LoadSelectionState()
        {
            var path = SelectionStatePath;
            if (path == null || !File.Exists(path)) return null;
            try
            {
                // Bad JSON or a read error returns null, which RestoreSelection treats as no saved
                // state.
                return JsonSerializer.Deserialize<BoqSelectionState>(File.ReadAllText(path), SelectionJsonOpts);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public sealed class BoqSelectionState
        {
            public string? InstanceId { get; set; }
            public string? BidPackageId { get; set; }
        }

        /// <summary>
        /// No project context makes this a no-op.
        /// </summary>
        private static void MarkProjectDirty() => ProjectContext.Current?.MarkDirty();

        private void OnLineItemsChangedForUnsaved(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
                foreach (BoqLineItem item in e.NewItems)
                {
                    item.PropertyChanged -= OnLineItemPropertyChangedForUnsaved;
                    item.PropertyChanged += OnLineItemPropertyChangedForUnsaved;
                }
            if (e.OldItems != null)
                foreach (BoqLineItem item in e.OldItems)
                    item.PropertyChanged -= OnLineItemPropertyChangedForUnsaved;

            // Every non-Add change (remove, replace, move, reset) marks the instance; an Add marks
            // it only if some new row already has a code or description, so auto-added blank rows
            // don't.
            if (e.Action != NotifyCollectionChangedAction.Add
                || e.NewItems?.Cast<BoqLineItem>().Any(it => !IsBlankRow(it)) == true)
            {
                // Marks _unsavedTrackedInstance, the instance whose collection this handler is
                // attached to.
                MarkInstanceUnsaved(_unsavedTrackedInstance);
            }
        }

        private void OnLineItemPropertyChangedForUnsaved(object? sender, PropertyChangedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.PropertyName)
                && NonUserEditLineItemProperties.Contains(e.PropertyName))
            {
                return;
            }

            MarkInstanceUnsaved(_unsavedTrackedInstance);
        }

        public void FlushUnsavedChangesToDatabase()
        {
            // Instances and packages are written first; an exception from them reaches the caller,
            // and the selection file is then not written.
            FlushUnsavedInstancesAndPackages();
            SaveSelectionState();
        }

        /// <summary>
        /// Ghi nốt các BoQ chưa lưu (kèm BoQ đang chọn) và mọi gói thầu vào dự án khi lưu
        /// file; lỗi ghi được ném ra để lệnh lưu báo lỗi.
        /// </summary>
        private void FlushUnsavedInstancesAndPackages()
        {
            // Keeps only unsaved instances still in Instances by reference, so deleted or reloaded
            // objects are dropped; SelectedInstance is added even when it is unmarked.
            var instances = _unsavedInstances
                .Where(i => Instances.Any(x => ReferenceEquals(x, i)))
                .ToList();
            if (SelectedInstance != null
                && !instances.Any(i => ReferenceEquals(i, SelectedInstance)))
            {
                instances.Add(SelectedInstance);
            }

            var packages = BidPackages.ToList();
            if (instances.Count == 0 && packages.Count == 0) return;

            var repo = GetRepository();
            // With no repository nothing is written, and the unsaved set keeps its entries.
            if (repo == null) return;

            foreach (var inst in instances)
            {
                try
                {
                    repo.SaveInstance(inst);
                }
                catch (Exception ex)
                {
                    // The first failure stops the loop: instances saved before it leave the
                    // unsaved set, the failing one and later ones stay marked, and no packages are
                    // written.
                    throw new InvalidOperationException(
                        "Không ghi được BoQ \"" + inst.Name + "\" vào dự án: " + ex.Message, ex);
                }
                _unsavedInstances.Remove(inst);
            }

            foreach (var pkg in packages)
            {
                try
                {
                    repo.SaveBidPackage(pkg);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        "Không ghi được gói thầu \"" + pkg.Name + "\" vào dự án: " + ex.Message, ex);
                }
            }

            // The count includes SelectedInstance even when it had no pending change.
            StatusMessage = $"Đã ghi {instances.Count} bộ BoQ" +
                (packages.Count > 0 ? $" + {packages.Count} gói thầu" : "") +
                " vào dự án khi lưu file.";
        }

        private void MarkInstanceUnsaved(BoqInstance? instance)
        {
            if (instance == null) return;
            // Adding an instance already in the set changes nothing, but the project is marked
            // dirty on every call.
            _unsavedInstances.Add(instance);
            MarkProjectDirty();
        }

        private void ForgetUnsaved(BoqInstance? instance)
        {
            if (instance != null) _unsavedInstances.Remove(instance);
        }

        private void ResetUnsavedTracking()
        {
            _unsavedInstances.Clear();
        }

        private void AttachUnsavedTracking()
        {
            // Same detach-then-hook pattern as RebuildClassificationTree, for the unsaved-tracking
            // handlers.
            if (_unsavedTrackedInstance != null
                && !ReferenceEquals(_unsavedTrackedInstance, SelectedInstance))
            {
                _unsavedTrackedInstance.LineItems.CollectionChanged -= OnLineItemsChangedForUnsaved;
                foreach (var item in _unsavedTrackedInstance.LineItems)
                    item.PropertyChanged -= OnLineItemPropertyChangedForUnsaved;
            }
            _unsavedTrackedInstance = SelectedInstance;

            if (SelectedInstance == null) return;
            SelectedInstance.LineItems.CollectionChanged -= OnLineItemsChangedForUnsaved;
            SelectedInstance.LineItems.CollectionChanged += OnLineItemsChangedForUnsaved;
            foreach (var item in SelectedInstance.LineItems)
            {
                item.PropertyChanged -= OnLineItemPropertyChangedForUnsaved;
                item.PropertyChanged += OnLineItemPropertyChangedForUnsaved;
            }
        }

        // ---------------- Dòng BoQ trống tự thêm ----------------

        /// <summary>
        /// Tạo sẵn <see cref="InitialBlankRowCount"/> dòng trống cho instance chưa có dòng
        /// nào, và theo dõi để thêm dòng trống tiếp theo khi user bắt đầu nhập vào dòng cuối.
        /// </summary>
        private void AttachLineItemAutoRow()
        {
            // Moves the auto-row handlers from the previously synced instance to the new one; a
            // reselected instance keeps its hooks through the -=/+= pairs.
            if (_autoRowSyncedInstance != null && !ReferenceEquals(_autoRowSyncedInstance, SelectedInstance))
            {
                _autoRowSyncedInstance.LineItems.CollectionChanged -= OnLineItemsCollectionChanged;
                foreach (var item in _autoRowSyncedInstance.LineItems)
                    UnhookLineItem(item);
            }

            _autoRowSyncedInstance = SelectedInstance;
            if (SelectedInstance == null) return;

            SelectedInstance.LineItems.CollectionChanged -= OnLineItemsCollectionChanged;
            SelectedInstance.LineItems.CollectionChanged += OnLineItemsCollectionChanged;
            foreach (var item in SelectedInstance.LineItems)
                HookLineItem(item);

            // Seeds only when the instance has no lines at all; each seeded row is hooked before
            // it is added, and the collection handler's second hook is absorbed by -=/+=.
            SeedInitialBlankRowsIfEmpty(SelectedInstance);
        }

        private void SeedInitialBlankRowsIfEmpty(BoqInstance instance)
        {
            if (instance.LineItems.Count > 0) return;
            for (var i = 0; i < InitialBlankRowCount; i++)
            {
                var blank = NewBlankLineItem(instance);
                HookLineItem(blank);
                instance.LineItems.Add(blank);
            }
        }

        /// <summary>
        /// ClassificationNodeId starts as "" so new rows show as unclassified.
        /// </summary>
        private static BoqLineItem NewBlankLineItem(BoqInstance instance)
            => new()
            {
                BoqInstanceId = instance.Id,
                ClassificationNodeId = "",
            };

        private void HookLineItem(BoqLineItem item)
        {
            item.PropertyChanged -= OnLineItemChanged;
            item.PropertyChanged += OnLineItemChanged;
        }

        private void UnhookLineItem(BoqLineItem item) => item.PropertyChanged -= OnLineItemChanged;

        /// <summary>
        /// Gắn/gỡ theo dõi thay đổi khi dòng được thêm/xoá ở cấp collection.
        /// </summary>
        private void OnLineItemsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
                foreach (BoqLineItem item in e.NewItems) HookLineItem(item);
            if (e.OldItems != null)
                foreach (BoqLineItem item in e.OldItems) UnhookLineItem(item);
        }

        /// <summary>
        /// Khi Mã hoặc Mô tả của 1 dòng đổi, kiểm tra xem dòng cuối vừa có dữ liệu để thêm
        /// dòng trống mới.
        /// </summary>
        private void OnLineItemChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only Code and Description decide whether a row counts as filled, matching
            // IsBlankRow.
            if (e.PropertyName != nameof(BoqLineItem.Code) && e.PropertyName != nameof(BoqLineItem.Description))
                return;

            if (sender is BoqLineItem item) NotifyPossibleRowFilled(item);
        }

        private void NotifyPossibleRowFilled(BoqLineItem item)
        {
            if (item == null || SelectedInstance == null) return;

            var items = SelectedInstance.LineItems;
            if (items.Count == 0) return;
            // Chỉ dòng cuối mới mở rộng, dòng giữa giữ nguyên.
            if (items[^1] != item) return;
            if (!HasRowData(item)) return;  // vẫn trống - không mở rộng

            // Example: with 5 seeded rows, typing a code into row 5 adds row 6; typing into row 3
            // adds nothing.
            AppendTrailingBlankRow(items);
        }

        private static bool IsBlankRow(BoqLineItem item)
            => string.IsNullOrWhiteSpace(item.Code) && string.IsNullOrWhiteSpace(item.Description);

        private static bool HasRowData(BoqLineItem item)
            => !IsBlankRow(item);

        private void AppendTrailingBlankRow(ObservableCollection<BoqLineItem> items)
        {
            // Không tạo 2 dòng trống liền kề.
            if (items.Count > 0 && IsBlankRow(items[^1])) return;
            if (SelectedInstance == null) return;

            var blank = NewBlankLineItem(SelectedInstance);
            HookLineItem(blank);
            // The added row is blank, so OnLineItemsChangedForUnsaved ignores it; the code or
            // description typed into the previous row has already marked the instance unsaved.
            items.Add(blank);
        }
    }
}
