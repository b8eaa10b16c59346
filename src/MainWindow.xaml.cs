/*
 * Handles the main window's element visibility commands and the append, reload and remove commands
 * for models in the 3D viewer. Global ids are decoded into per-model local ids and sent to the web
 * viewer as grouped payloads. Hide and show also update the per-model hidden state and push an
 * undo entry whose undo and redo actions replay the same groups. Reload and remove run one at a
 * time behind a busy flag, and after each await they check that the project context is still the
 * same. Both talk to the viewer through RunViewerModelOpAsync, which registers a waiter under a
 * fresh request id and waits for the reply or a timeout. If a reload fails, the code first tries
 * to load the previous cached fragment again, and if that does not work it restarts the 3D viewer.
 */
using GalvoFen.Converters;
using GalvoFen.Models;
using GalvoFen.Panels;
using GalvoFen.Controls;
using GalvoFen.Services;
using GalvoFen.ViewModels;
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Windows.Input;
using static GalvoFen.App;
using MessageBox = System.Windows.MessageBox;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace GalvoFen
{
    public partial class MainWindow : Window
    {
        // Chỉ cho chạy 1 thao tác Reload/Remove mô hình tại một thời điểm
        private bool _modelOpBusy;
        private bool _modelOpsHooked;

        /// <summary>Đang có thao tác Reload/Remove mô hình chạy trên bộ xem 3D.</summary>
        public bool IsModelOperationBusy => _modelOpBusy;

        // Filter file dùng ở mọi chỗ chọn file mô hình (Append, Reload)
        private const string ModelFileFilter = "BIM Files|*.ifc;*.frag|IFC Files|*.ifc|Fragment Files|*.frag";

        /// <summary>Tiền tố thông báo lỗi do bộ xem 3D trả về khi lệnh hết thời gian chờ phía web.</summary>
        private const string JsTimeoutPrefix = "Hết thời gian chờ";

        private const double AppMenuWidth = 300d;
        private const int AppMenuMaxRecent = 5;
        private bool _appMenuWired;
        private bool _appMenuClosing;
        private int _appMenuGeneration;
        private static string _appVersionText;

        private bool _qatReady;
        private object _qatActive;
        private static bool _qatClassHooked;
        private bool _topReady;
        private object _topActive;

        private const double ThumbnailMaxSize = 256d;
        private System.Windows.Media.Imaging.BitmapSource _thumbViewportImage;
        private Task _thumbViewportTask;

        private bool _viewerRebuilding;
        private System.Windows.Threading.DispatcherTimer _viewerRebuildTimer;
        private int _viewerRebuildCount;
        private bool _viewerRebuildWarned;
        private const int ViewerRebuildMax = 3;

        private MainVM _vm;
        private DockingManager _dockManager;
        private LayoutState _pendingState;
        /// <summary>
        /// Checked by RunViewerModelOpAsync before any model command is sent to the viewer.
        /// </summary>
        private bool _viewerReady;
        /// <summary>
        /// May be null, so the code reaches the viewer panel through null-conditional access.
        /// </summary>
        private EditorPanel _editorPanel;
        private EditorTab _currentTimeLinerTab;
        private EditorTab _currentEstimateTab;
        private EditorTab _currentBoqTab;
        private System.Windows.Threading.DispatcherTimer _bellShakeTimer;
        private bool _openedFromCommandLine;
        private bool _startWindowOpen;
        /// <summary>Set once the start-up handoff is over (the start screen shown and closed, or skipped).</summary>
        private readonly TaskCompletionSource<bool> _startupHandoffDone = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private int _clashFocusReqSeq;
        private string _lastConvertError;
        private bool _lastConvertCancelled;
        private bool _lastConvertReported;
        private bool _closeGuardSessionEnding;

        #region Ẩn / hiện / cô lập cấu kiện

        /// <summary>Tách danh sách GlobalId thành nhóm theo mô hình (modelId -> danh sách id cục bộ, không trùng).</summary>
        private static Dictionary<string, List<int>> DecodeGlobalIdGroups(IEnumerable<int> globalIds)
        {
            // Sets are used while grouping, so a repeated global id, or two global ids that decode
            // to the same local id, counts once per model. Ids that fail to decode are dropped
            // without a message.
            var groups = new Dictionary<string, HashSet<int>>();
            if (globalIds != null)
            {
                foreach (int globalId in globalIds)
                {
                    if (PsetsDataService.Instance.TryDecodeGlobalId(globalId, out string modelId, out int localId))
                    {
                        if (!groups.TryGetValue(modelId, out var ids))
                        {
                            groups[modelId] = ids = new HashSet<int>();
                        }

                        ids.Add(localId);
                    }
                }
            }

            // The sets become lists only at the end, so the order inside each list is set order,
            // not input order. Example: inputs decoding to (A,5), (A,5), (B,2) give {A:[5],
            // B:[2]}.
            return groups.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
        }

        /// <summary>
        /// Decodes the ids per model and counts how many are in that model's recorded hidden set. A
        /// model with no hidden set adds nothing, and a duplicate input counts once.
        /// </summary>
        public int CountHiddenGlobalIds(IEnumerable<int> globalIds)
        {
            int count = 0;
            foreach (var group in DecodeGlobalIdGroups(globalIds))
            {
                if (_hiddenByModel.TryGetValue(group.Key, out var hidden))
                {
                    count += group.Value.Count(hidden.Contains);
                }
            }

            return count;
        }

        public async Task HideGlobalIdsPublic(IEnumerable<int> globalIds, string? label = null)
        {
            // The input is made into a list so it can be enumerated twice, once for IFC groups and
            // once for Beltarix keys, without running a lazy query twice.
            IList<int> ids = globalIds as IList<int> ?? globalIds.ToList();
            // The ids are grouped once here, and each group is then cut down to the ids not yet
            // recorded as hidden.
            var groups = DecodeGlobalIdGroups(ids);
            var newlyHidden = new Dictionary<string, List<int>>();
            foreach (var group in groups)
            {
                _hiddenByModel.TryGetValue(group.Key, out var already);
                // When the model has no hidden set, `already` is null and every id in the group
                // counts as fresh.
                var fresh = group.Value.Where(id => already == null || !already.Contains(id)).ToList();
                if (fresh.Count > 0)
                {
                    newlyHidden[group.Key] = fresh;
                }
            }

            // Beltarix keys are looked up from the full input list, separately from the IFC
            // decoding.
            List<string> beltarixKeys = BeltarixModelService.Instance.KeysOf(ids);
            // If nothing new would be hidden on either side, the method only reports and returns,
            // so no empty undo entry is pushed.
            if (newlyHidden.Count == 0 && beltarixKeys.Count == 0)
            {
                Bim3dUndoService.Report("Các cấu kiện này đang ẩn sẵn.");
                return;
            }

            if (newlyHidden.Count > 0)
            {
                // Only the ids that are not hidden yet are sent. If this await or the Beltarix
                // call throws, the hidden state is not marked and no undo entry is pushed.
                await SendToViewer("hideIds", BuildGroupsPayload(newlyHidden));
            }

            List<string> beltarixHidden = beltarixKeys.Count > 0
                ? await BeltarixModelService.Instance.HideKeysAsync(beltarixKeys)
                : new List<string>();

            // Checked again after the Beltarix call because it returns only the keys it actually hid,
            // which may be none.
            if (newlyHidden.Count == 0 && beltarixHidden.Count == 0)
            {
                Bim3dUndoService.Report("Các cấu kiện này đang ẩn sẵn.");
                return;
            }

            // The hidden state is recorded only after both viewer calls have returned.
            MarkHiddenState(newlyHidden, true);
            // Example: 3 new ids in one model, 2 in another and 1 Beltarix key hidden gives count 6.
            int count = newlyHidden.Sum(kv => kv.Value.Count) + beltarixHidden.Count;
            // A label from the caller replaces the generated action name, both in the undo history
            // and in the report.
            string actionName = string.IsNullOrEmpty(label) ? $"Ẩn {count:N0} cấu kiện" : label;

            // The undo entry captures exactly the groups and keys hidden by this call. Undo
            // therefore shows only those and leaves earlier hidden elements hidden. Both actions
            // update the recorded state at once and start the viewer calls without awaiting them.
            Bim3dUndoService.Instance.Push(actionName,
                () =>
                {
                    MarkHiddenState(newlyHidden, false);
                    if (newlyHidden.Count > 0)
                    {
                        _ = SendToViewer("showIds", BuildGroupsPayload(newlyHidden));
                    }

                    if (beltarixHidden.Count > 0)
                    {
                        _ = BeltarixModelService.Instance.ShowKeysAsync(beltarixHidden);
                    }
                },
                () =>
                {
                    MarkHiddenState(newlyHidden, true);
                    if (newlyHidden.Count > 0)
                    {
                        _ = SendToViewer("hideIds", BuildGroupsPayload(newlyHidden));
                    }

                    if (beltarixHidden.Count > 0)
                    {
                        _ = BeltarixModelService.Instance.HideKeysAsync(beltarixHidden);
                    }
                },
                null);

            Bim3dUndoService.Report($"{actionName} ({count:N0} cấu kiện) - Ctrl+Z để hoàn tác.");
        }

        public async Task ShowGlobalIdsPublic(IEnumerable<int> globalIds, string? label = null)
        {
            // Only ids that are in the input and are also recorded as hidden are shown again, so a
            // later undo hides exactly those again.
            var toShow = new Dictionary<string, List<int>>();
            foreach (var group in DecodeGlobalIdGroups(globalIds))
            {
                if (_hiddenByModel.TryGetValue(group.Key, out var hidden))
                {
                    var ids = group.Value.Where(hidden.Contains).ToList();
                    if (ids.Count > 0)
                    {
                        toShow[group.Key] = ids;
                    }
                }
            }

            // Reports and returns without an undo entry when nothing in the input is currently
            // hidden.
            if (toShow.Count == 0)
            {
                Bim3dUndoService.Report("Không có cấu kiện nào đang bị ẩn trong nhánh này.");
                return;
            }

            // The viewer call is awaited before the state is marked. Beltarix keys are not shown
            // by this method.
            await SendToViewer("showIds", BuildGroupsPayload(toShow));
            MarkHiddenState(toShow, false);
            int count = toShow.Sum(kv => kv.Value.Count);
            string actionName = string.IsNullOrEmpty(label) ? $"Hiện lại {count:N0} cấu kiện" : label;

            Bim3dUndoService.Instance.Push(actionName,
                () =>
                {
                    MarkHiddenState(toShow, true);
                    _ = SendToViewer("hideIds", BuildGroupsPayload(toShow));
                },
                () =>
                {
                    MarkHiddenState(toShow, false);
                    _ = SendToViewer("showIds", BuildGroupsPayload(toShow));
                },
                null);

            Bim3dUndoService.Report($"{actionName} ({count:N0} cấu kiện).");
        }

        public async Task HideAllExceptPublic(IEnumerable<int> keepGlobalIds, string? label = null, bool includeBeltarix = false)
        {
            // Uses the caller's HashSet as given when one is passed, and otherwise builds one, so
            // each membership test below is a set lookup.
            HashSet<int> keep = keepGlobalIds as HashSet<int> ?? new HashSet<int>(keepGlobalIds);
            var toHide = new List<int>();
            // Walks the level map returned for a null argument (model, then level, then ids) and
            // collects every id not in the keep set.
            foreach (var levels in PsetsDataService.Instance.GetLevelMap(null).Values)
            {
                foreach (var ids in levels.Values)
                {
                    foreach (int id in ids)
                    {
                        if (!keep.Contains(id))
                        {
                            toHide.Add(id);
                        }
                    }
                }
            }

            // Beltarix ids go through the same filter, but only when the caller asks for them.
            if (includeBeltarix)
            {
                foreach (var levels in PsetsDataService.Instance.GetBeltarixLevelMap().Values)
                {
                    foreach (var ids in levels.Values)
                    {
                        foreach (int id in ids)
                        {
                            if (!keep.Contains(id))
                            {
                                toHide.Add(id);
                            }
                        }
                    }
                }
            }

            // If everything is in the keep set, the method reports and returns.
            if (toHide.Count == 0)
            {
                Bim3dUndoService.Report("Không còn cấu kiện nào khác để ẩn.");
                return;
            }

            // Hands the list to HideGlobalIdsPublic, which skips ids already hidden and records
            // one undo entry. The fallback label is used when the caller gives none.
            await HideGlobalIdsPublic(toHide, label ?? "Chỉ hiện phần đang chọn");
        }

        /// <summary>
        /// Isolation goes straight to the viewer: it is neither recorded in the hidden state nor
        /// pushed to undo, and the report points the user to ShowAllAndResetColorsPublic. If no id
        /// decodes, the method returns without a message.
        /// </summary>
        public async Task IsolateGlobalIdsPublic(IEnumerable<int> globalIds, bool keepColors = false)
        {
            var groups = DecodeGlobalIdGroups(globalIds);
            if (groups.Count == 0)
            {
                return;
            }

            // The payload carries one entry per model with its local ids, plus the keepColors
            // flag.
            await SendToViewer("isolateIds", new
            {
                groups = groups.Select(kv => new { modelId = kv.Key, ids = kv.Value }).ToArray(),
                keepColors
            });

            int count = groups.Sum(kv => kv.Value.Count);
            Bim3dUndoService.Report($"Đã cô lập {count:N0} cấu kiện - chọn \"Hiện tất cả & đặt lại màu\" để trở lại bình thường.");
        }

        /// <summary>
        /// Unhides first and then resets colors, awaiting each step before the report.
        /// </summary>
        public async Task ShowAllAndResetColorsPublic()
        {
            await UnhideAllElementsPublic();
            await SendToViewer("resetColors", new { });
            Bim3dUndoService.Report("Đã hiện tất cả cấu kiện và đặt lại màu.");
        }

        /// <summary>
        /// Zooming is passed on as a viewer command with the raw global ids and is not recorded for
        /// undo.
        /// </summary>
        public Task ZoomToGlobalIdsPublic(IEnumerable<int> globalIds)
        {
            return SendIdsToViewerPublic("zoomToElements", globalIds);
        }

        /// <summary>
        /// An id that does not decode returns before any viewer call, so the property panel is not
        /// opened.
        /// </summary>
        public async Task ShowElementPropertiesPublic(int globalId)
        {
            if (!PsetsDataService.Instance.TryDecodeGlobalId(globalId, out string modelId, out int localId))
            {
                return;
            }

            // The property request is awaited before the property panel is shown.
            await SendToViewer("getProps", new { localId, modelId });
            ViewerDockTarget.ShowPanel("property", null);
        }

        #endregion Ẩn / hiện / cô lập cấu kiện

        #region Append / Reload / Remove mô hình

        /// <summary>
        /// Closing or cancelling the dialog returns without appending anything.
        /// </summary>
        public async Task AppendIfcWithDialogAsync()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = ModelFileFilter,
                Title = "Chọn file IFC hoặc .frag để Append"
            };

            if (!dialog.ShowDialog(this).GetValueOrDefault())
            {
                return;
            }

            await AppendIfcFileAsync(dialog.FileName);
        }

        /// <summary>
        /// Reloads an existing model from its stored source file or from a chosen file. The model
        /// keeps its id, while its cache, display name and property data are replaced.
        /// </summary>
        public async Task ReloadModelAsync(string modelId, bool pickAnotherFile = false)
        {
            if (string.IsNullOrEmpty(modelId))
            {
                return;
            }

            // The busy flag is checked here but only set once a file has been chosen, so the
            // prompts and dialogs below run before it is set.
            if (_modelOpBusy)
            {
                Bim3dUndoService.Report("Đang xử lý 1 mô hình khác - vui lòng chờ xong rồi thử lại.");
                return;
            }

            // The context is captured so the code can compare it after each await. If the project
            // changes meanwhile, the method stops without touching the new project.
            var ctx = ProjectContext.Current;
            if (ctx == null)
            {
                return;
            }

            EnsureModelOpsHooked();

            string oldName = IfcStorageService.GetModelDisplayName(modelId);
            string sourcePath = IfcStorageService.GetModelSourcePath(modelId);
            // With pickAnotherFile the stored path is ignored and the file dialog always opens;
            // otherwise the stored source file is used when it still exists.
            string? chosen = pickAnotherFile ? null : sourcePath;
            if (chosen == null || !File.Exists(chosen))
            {
                // The yes/no question is asked only when the stored file could not be used.
                // Choosing another file on purpose goes straight to the dialog.
                if (!pickAnotherFile)
                {
                    // A null source path means no original path was saved for this model;
                    // otherwise the saved file no longer exists.
                    string reason = sourcePath == null
                        ? "Mô hình \"" + oldName + "\" được thêm từ phiên bản GalvoFen cũ nên chưa lưu đường dẫn file gốc."
                        : "Không tìm thấy file gốc của mô hình \"" + oldName + "\":\n" + sourcePath;
                    if (BTMessage.Show(this, reason + "\n\nBạn muốn chọn file IFC (hoặc .frag) để Reload cho mô hình này không?", "Reload mô hình", MessageButtons.YesNo, MessageInfo.Question, MessageResult.None) != MessageResult.Yes)
                    {
                        return;
                    }
                }

                // The dialog opens in the folder of the old source path, with its file name filled
                // in.
                chosen = PickModelFile("Chọn file để Reload cho mô hình \"" + oldName + "\"", sourcePath);
                if (chosen == null)
                {
                    return;
                }
            }

            _modelOpBusy = true;
            try
            {
                // A null result means the user declined or the conversion failed, and
                // PrepareFragForModelAsync has already shown its own message.
                string? fragPath = await PrepareFragForModelAsync(chosen);
                if (fragPath == null || !File.Exists(fragPath))
                {
                    return;
                }

                if (!ReferenceEquals(ctx, ProjectContext.Current))
                {
                    return;
                }

                string newName = Path.GetFileName(fragPath);
                // The new fragment is staged in the cache for this model id. It replaces the
                // committed model only after the viewer reports success.
                string stagedFile = await IfcStorageService.StageModelCacheAsync(modelId, fragPath);
                TimeSpan timeout = ViewerLoadTimeout(fragPath);
                // The hidden and selected state for this model is cleared before the viewer
                // reload, so old ids are not applied to the new geometry.
                _hiddenByModel.Remove(modelId);
                _selectedGroups.Remove(modelId);
                _editorPanel?.ViewerPanel?.NotifyModelLoading(newName);

                // RunViewerModelOpAsync creates the request id and passes it to this builder. The
                // web-side budget comes from the same timeout as the wait on the window side.
                var (ok, message, timedOut) = await RunViewerModelOpAsync("reloadModel", modelId,
                    rid => new { modelId, path = stagedFile, name = newName, requestId = rid, timeoutMs = JsBudgetMs(timeout) },
                    timeout);

                if (!ReferenceEquals(ctx, ProjectContext.Current))
                {
                    return;
                }

                // On success, the code commits the replacement, promotes the staged cache, renames
                // the model, reloads property data if a property file exists, and rebuilds the
                // browser, in that order.
                if (ok)
                {
                    await IfcStorageService.CommitModelReplacementAsync(modelId, fragPath, newName, chosen);
                    IfcStorageService.PromoteStagedCache(modelId, stagedFile);
                    PsetsDataService.Instance.SetDisplayName(modelId, newName);
                    string psetsPath = IfcStorageService.GetViewerCachePsetsPath(modelId);
                    if (File.Exists(psetsPath))
                    {
                        await PsetsDataService.Instance.LoadAsync(psetsPath, modelId, newName);
                    }

                    await RefreshBrowserAfterModelChangeAsync();

                    // The name comparison ignores case, so reloading the same file name gives the
                    // short message.
                    string done = string.Equals(newName, oldName, StringComparison.OrdinalIgnoreCase)
                        ? "Đã Reload mô hình \"" + newName + "\""
                        : $"Đã Reload \"{oldName}\" bằng \"{newName}\"";
                    Bim3dUndoService.Report(done + " - nhấn Lưu (Ctrl+S) để ghi vào file dự án.");
                    return;
                }

                App.WriteErrorLog("MainWindow.ReloadModelAsync", new InvalidOperationException($"Reload {modelId} lỗi (timedOut={timedOut}): {message}"));

                // Nạp file mới thất bại: thử nạp lại bản cũ, không được thì khởi động lại khung 3D
                bool restored = false;
                bool restarted = false;
                // Loading the old version again is tried only when the failure was not a timeout.
                // A failed send is also reported as a timeout, so that case goes straight to the
                // viewer restart.
                if (!timedOut)
                {
                    // A null result means no old copy could be staged, which leaves restored false
                    // and leads to the restart below.
                    string? oldStaged = await IfcStorageService.StageCanonicalForReloadAsync(modelId);
                    if (oldStaged != null)
                    {
                        _editorPanel?.ViewerPanel?.NotifyModelLoading(oldName);
                        // The restore timeout is computed from the canonical fragment path, not
                        // from the new file.
                        TimeSpan restoreTimeout = ViewerLoadTimeout(IfcStorageService.GetCanonicalFragPath(ctx, modelId));
                        restored = (await RunViewerModelOpAsync("reloadModel", modelId,
                            rid => new { modelId, path = oldStaged, name = oldName, requestId = rid, timeoutMs = JsBudgetMs(restoreTimeout) },
                            restoreTimeout)).ok;
                    }
                }

                // The viewer is restarted only if the old version could not be reloaded and the
                // same project is still open.
                if (!restored && ReferenceEquals(ctx, ProjectContext.Current))
                {
                    restarted = true;
                    restored = await RestartViewerAndRestoreModelsAsync();
                }

                // Three outcomes: the old model was reloaded, the viewer was restarted with all
                // models, or nothing came back and the user is told to reopen the project.
                string outcome = restored
                    ? (restarted
                        ? "GalvoFen đã khởi động lại khung 3D và nạp lại các mô hình như trước khi Reload."
                        : "Mô hình được giữ nguyên như trước khi Reload.")
                    : "Chưa hiện lại được mô hình trên 3D - bản lưu trong dự án vẫn còn nguyên, hãy mở lại dự án.";
                BTMessage.Show(this, $"Không nạp được file mới cho mô hình \"{oldName}\":\n{message}\n\n" + outcome, "Reload mô hình", MessageButtons.OK, MessageInfo.Warning, MessageResult.None);
            }
            catch (Exception ex)
            {
                App.WriteErrorLog("MainWindow.ReloadModelAsync", ex);
                BTMessage.ShowError("Reload mô hình thất bại:\n" + ex.Message, ex, "Reload mô hình", this);
            }
            finally
            {
                // Runs on every exit from the try block, including the early returns, so the flag
                // never stays set.
                _modelOpBusy = false;
            }
        }

        public async Task RemoveModelAsync(string modelId)
        {
            if (string.IsNullOrEmpty(modelId))
            {
                return;
            }

            if (_modelOpBusy)
            {
                Bim3dUndoService.Report("Đang xử lý 1 mô hình khác - vui lòng chờ xong rồi thử lại.");
                return;
            }

            var ctx = ProjectContext.Current;
            if (ctx == null)
            {
                return;
            }

            EnsureModelOpsHooked();

            string name = IfcStorageService.GetModelDisplayName(modelId);
            // The confirmation defaults to No, and any answer other than Yes cancels before the
            // busy flag is set.
            if (BTMessage.Show(this, "Remove mô hình \"" + name + "\" khỏi dự án?\n\n• Mô hình sẽ biến mất khỏi 3D View và Browser.\n• Liên kết tiến độ 4D, kết quả Clash, khối lượng QTO đang trỏ tới cấu kiện của mô hình này sẽ không còn hiện được trên 3D (các dữ liệu đó không bị xoá).\n• Nếu chỉ cần cập nhật bản IFC mới, hãy dùng \"Reload mô hình\" - mô hình giữ nguyên vị trí trong dự án.\n\nThay đổi được ghi vào file dự án khi bạn Lưu (Ctrl+S).", "Remove mô hình", MessageButtons.YesNo, MessageInfo.Warning, MessageResult.No) != MessageResult.Yes)
            {
                return;
            }

            _modelOpBusy = true;
            try
            {
                // The unload uses a fixed 60-second budget, the same value on both the web side
                // and the window side.
                var (ok, message, _) = await RunViewerModelOpAsync("unloadModel", modelId,
                    rid => new { modelId, requestId = rid, timeoutMs = JsBudgetMs(TimeSpan.FromSeconds(60)) },
                    TimeSpan.FromSeconds(60));

                if (!ReferenceEquals(ctx, ProjectContext.Current))
                {
                    return;
                }

                // The local state is removed even when the viewer did not confirm, as long as the
                // project is unchanged. The browser selection is cleared as well.
                _hiddenByModel.Remove(modelId);
                _selectedGroups.Remove(modelId);
                PsetsDataService.Instance.RemoveModel(modelId);
                IfcStorageService.RemoveModel(modelId);
                _vm.browserVM.SetSelectedElements(new List<int>());
                await RefreshBrowserAfterModelChangeAsync();

                if (ok)
                {
                    Bim3dUndoService.Report("Đã Remove mô hình \"" + name + "\" - nhấn Lưu (Ctrl+S) để ghi vào file dự án.");
                    return;
                }

                // If the viewer did not confirm, the model is still removed from the project data,
                // and the report includes the viewer's message.
                Bim3dUndoService.Report($"Đã Remove \"{name}\" khỏi dự án; bộ xem 3D chưa phản hồi ({message}) - mô hình sẽ biến mất hẳn khi mở lại dự án.");
            }
            catch (Exception ex)
            {
                BTMessage.ShowError("Remove mô hình thất bại:\n" + ex.Message, ex, "Remove mô hình", this);
            }
            finally
            {
                _modelOpBusy = false;
            }
        }

        /// <summary>
        /// Returns null when the dialog is cancelled. The suggested path only fills in the starting
        /// folder and the file name.
        /// </summary>
        private string? PickModelFile(string title, string suggestPath)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = ModelFileFilter,
                Title = title
            };

            // A suggested path that the path functions reject is ignored, and the dialog opens
            // with its defaults.
            try
            {
                if (!string.IsNullOrEmpty(suggestPath))
                {
                    string folder = Path.GetDirectoryName(suggestPath);
                    if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                    {
                        dialog.InitialDirectory = folder;
                    }

                    dialog.FileName = Path.GetFileName(suggestPath);
                }
            }
            catch
            {
                // Đường dẫn gợi ý không hợp lệ - mở hộp thoại mặc định
            }

            if (!dialog.ShowDialog(this).GetValueOrDefault())
            {
                return null;
            }

            return dialog.FileName;
        }

        /// <summary>
        /// Turns a chosen model file into a fragment path: .frag is used as is, .ifc and .ifczip
        /// are converted through the cache service, and any other extension is rejected. The
        /// extension check ignores case.
        /// </summary>
        private async Task<string?> PrepareFragForModelAsync(string sourcePath)
        {
            string extension = Path.GetExtension(sourcePath).ToLowerInvariant();
            if (extension == ".frag")
            {
                return sourcePath;
            }

            if (extension != ".ifc" && extension != ".ifczip")
            {
                BTMessage.Show(this, "Chỉ hỗ trợ file .ifc hoặc .frag.", "Reload mô hình", MessageButtons.OK, MessageInfo.Warning, MessageResult.None);
                return null;
            }

            // The cache service decides whether the existing fragment is current and calls
            // ConvertIfc only when a new conversion is needed.
            string fragPath = await IfcFragCacheService.ResolveFragPathAsync(sourcePath);
            var result = await IfcFragCacheService.EnsureUpToDateAsync(sourcePath, fragPath, reason => ConvertIfc(sourcePath, fragPath, reason));

            // When conversion fails but an older fragment exists, the user chooses whether to use
            // it. Yes returns that path and No returns null.
            if (result == IfcFragCacheService.PrepareResult.FailedOldAvailable)
            {
                return BTMessage.Show(this, "Không convert lại được file IFC.\n\nVẫn còn bản .frag của lần convert trước, nhưng bản này có thể KHÔNG khớp với nội dung IFC hiện tại.\n\nDùng tạm bản .frag cũ?", "Convert thất bại", MessageButtons.YesNo, MessageInfo.Warning, MessageResult.None) == MessageResult.Yes
                    ? fragPath
                    : null;
            }

            if (result == IfcFragCacheService.PrepareResult.Failed)
            {
                BTMessage.Show(this, "Convert thất bại!", "Lỗi", MessageButtons.OK, MessageInfo.Error, MessageResult.None);
                return null;
            }

            return fragPath;
        }

        /// <summary>
        /// The shared model tree is updated before the browser tree is rebuilt from it.
        /// </summary>
        private async Task RefreshBrowserAfterModelChangeAsync()
        {
            TimeLinerUC_Bridge.LastModelTree = PsetsDataService.Instance.GetLevelMap(null);
            await _vm.browserVM.BuildTreeFromModelTree();
        }

        /// <summary>Gửi 1 lệnh thao tác mô hình tới bộ xem 3D và chờ phản hồi theo requestId.</summary>
        private async Task<(bool ok, string message, bool timedOut)> RunViewerModelOpAsync(string cmd, string modelId, Func<string, object> buildPayload, TimeSpan timeout)
        {
            // When the viewer is not ready, the result is failure with timedOut false, so
            // ReloadModelAsync would try to restore the old model.
            if (!_viewerReady || WebViewer?.CoreWebView2 == null)
            {
                return (false, "Bộ xem 3D chưa sẵn sàng", false);
            }

            // A fresh request id per call keeps replies to different operations apart. The waiter
            // is registered before the send, so a fast reply finds it.
            string requestId = Guid.NewGuid().ToString("N");
            var tcs = new TaskCompletionSource<(bool, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
            _modelOpWaiters[requestId] = (modelId, tcs);
            try
            {
                // A failed send is reported with timedOut true, so ReloadModelAsync skips the
                // restore attempt and restarts the viewer.
                if (!await TrySendToViewerAsync(cmd, buildPayload(requestId)))
                {
                    return (false, "Không gửi được lệnh tới bộ xem 3D (bộ xem chưa sẵn sàng hoặc đang tải lại)", true);
                }

                // Waits for whichever comes first, the viewer's reply or the timeout.
                if (await Task.WhenAny(tcs.Task, Task.Delay(timeout)) == tcs.Task)
                {
                    var (ok, message) = await tcs.Task;
                    // A failure whose message starts with JsTimeoutPrefix means the web side ran
                    // out of time, so it is reported as a timeout too.
                    bool timedOut = !ok && message != null && message.StartsWith(JsTimeoutPrefix, StringComparison.Ordinal);
                    return (ok, message, timedOut);
                }

                return (false, "Bộ xem 3D không phản hồi (quá thời gian chờ)", true);
            }
            finally
            {
                // The waiter is removed on every exit, so a reply that arrives after the timeout
                // no longer has an entry.
                _modelOpWaiters.Remove(requestId);
            }
        }

        #endregion Append / Reload / Remove mô hình
    }
}
