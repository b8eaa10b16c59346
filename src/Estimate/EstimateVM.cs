/*
 * Handles three jobs for the estimate view model: exporting and importing company norms through a
 * sidecar store, quick-creating estimate items from project-type template sets, and keeping the
 * direct-cost method and the general-cost regulation, basis and sub-case selectors in step with
 * the project. The commands are created lazily and open dialogs owned by the active window, then
 * call into the norm library, the stores and the totals recomputation. The selector properties
 * share the _loadingGeneralCostRegulation flag. While the flag is set, a setter only stores the
 * value and raises notification, so a programmatic resync from the project never writes back or
 * triggers recalculation. Sub-cases must be loaded before the basis list is rebuilt, because the
 * available bases depend on the regulation code, the work type and the sub-case key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using GalvoFen.Commands;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.Services.Estimates;
using GalvoFen.ViewModels;

namespace GalvoFen.Estimate
{
    public partial class EstimateVM : BaseViewModel, System.IDisposable
    {
        // ===== Công tác doanh nghiệp (xuất / nhập) =====
        private CompanyNormStore _companyStore;

        private System.Windows.Input.ICommand _exportCompanyNormsCommand;

        private System.Windows.Input.ICommand _importCompanyNormsCommand;

        private ProjectTemplateStore _projectTemplateStore;

        private System.Windows.Input.ICommand _quickCreateCommand;

        private System.Windows.Input.ICommand _manageProjectTemplatesCommand;

        private DirectCostMethodOption _selectedDirectCostMethod;
        /// <summary>
        /// Shared re-entrancy guard for the direct-cost method, the general-cost basis and the
        /// sub-case selectors, as well as the regulation selector. The Sync, Refresh and Load
        /// methods set it so that assigning a selection from project data does not run the setters'
        /// side effects.
        /// </summary>
        private bool _loadingGeneralCostRegulation;
        private GeneralCostRegulation _selectedGeneralCostRegulation;
        private GeneralCostBasisOption _selectedGeneralCostBasis;
        private GeneralCostSubCase _selectedGeneralCostSubCase;
        private System.Windows.Input.ICommand _applyConstructionGuideRatesCommand;
        private bool _loadingContingencyRegulation;
        private ContingencyRegulation _selectedContingencyRegulation;
        private EstimateDbContext _ctx;
        private readonly PriceCatalogService _priceService;
        private readonly NormLibraryService _normLibrary;
        private readonly EstimateService _estimateService;
        private EstimateRepository _repository;
        private readonly ItemResourceService _itemResourceService;
        private EstimateProject _project;
        private System.ComponentModel.ICollectionView _consultingFeesView;
        private bool _loadingRegulation;
        private ConsultingRegulation _selectedConsultingRegulation;
        private bool _loadingProjectMgmtRegulation;
        private ProjectMgmtRegulation _selectedProjectMgmtRegulation;
        private EstimateItem _selectedItem;
        private int _selectedTabIndex;
        private bool _isBusy;
        private bool _isReloadingWorkType;
        private WorkGroup _selectedWorkGroup;
        private WorkSubType _selectedWorkSubType;
        private WorkLevel _selectedWorkLevel;
        private bool _itemSyncAttachedToVersion;
        private EstimateVersion _syncedVersion;
        private DispatcherTimer _consultingDebounce;
        private DispatcherTimer _saveDebounce;
        private ProjectContext _ownerProjectContext;
        private const int TAB_INDEX_EQUIPMENT = 8;
        private const int TAB_INDEX_OTHERCOST = 11;
        private const int InitialBlankRowCount = 9;
        private int _suppressAutoAppendDepth;
        private System.Windows.Input.ICommand _elementImportCommand;
        private const int LegacyFactorListMax = 10;
        private const int LaborGradeListMax = 10;
        private System.Windows.Input.ICommand _terrainImportCommand;
        private NormTemplateService _normTemplateService;
        private System.Windows.Input.ICommand _createWorkItemCommand;
        private bool _loadingOtherCostRegulation;
        private OtherCostRegulation _selectedOtherCostRegulation;
        private System.Windows.Input.ICommand _openPriceBindingCommand;
        private System.Windows.Input.ICommand _exportBidSummaryCommand;
        private System.Windows.Input.ICommand _exportBidSummaryPdfCommand;
        private System.Windows.Input.ICommand _editBidSummaryPdfSettingsCommand;
        private System.Windows.Input.ICommand _exportBidTableCommand;
        private System.Windows.Input.ICommand _exportBidTablePdfCommand;
        private System.Windows.Input.ICommand _editBidTablePdfSettingsCommand;
        private System.Windows.Input.ICommand _exportConstructionPackageCommand;
        private System.Windows.Input.ICommand _exportConstructionPackagePdfCommand;
        private System.Windows.Input.ICommand _editConstructionPackagePdfSettingsCommand;
        private System.Windows.Input.ICommand _exportCtSummaryCommand;
        private System.Windows.Input.ICommand _exportCtSummaryPdfCommand;
        private System.Windows.Input.ICommand _editCtEstimatePdfSettingsCommand;
        private double? _ctSummaryTableTotal;
        private System.Windows.Input.ICommand _exportEquipmentPackageCommand;
        private System.Windows.Input.ICommand _exportEquipmentPackagePdfCommand;
        private System.Windows.Input.ICommand _editEquipmentPackagePdfSettingsCommand;
        private System.Windows.Input.ICommand _addEscalationYearCommand;
        private System.Windows.Input.ICommand _removeEscalationYearCommand;
        private System.Windows.Input.ICommand _seedDefaultYearsCommand;
        private System.Windows.Input.ICommand _exportEscalationCommand;
        private System.Windows.Input.ICommand _exportEscalationPdfCommand;
        private System.Windows.Input.ICommand _editEscalationPdfSettingsCommand;
        private System.Windows.Input.ICommand _exportMucSummaryCommand;
        private System.Windows.Input.ICommand _exportMucSummaryPdfCommand;
        private System.Windows.Input.ICommand _editMucSummaryPdfSettingsCommand;
        private System.Windows.Input.ICommand _exportTotalInvestmentCommand;
        private System.Windows.Input.ICommand _exportTotalInvestmentPdfCommand;
        private System.Windows.Input.ICommand _editTotalInvestmentPdfSettingsCommand;
        private double? _totalInvestmentTableTotal;
        private double? _totalInvestmentTableGxdct;
        private System.Windows.Input.ICommand _exportUnitPriceDetailCommand;
        private System.Windows.Input.ICommand _exportUnitPriceDetailPdfCommand;
        private System.Windows.Input.ICommand _editUnitPricePdfSettingsCommand;
        private System.Windows.Input.ICommand _showLegalRefCommand;
        private bool _suspendAggregateRebuild;
        private const int MaxUndoDepth = 100;
        private bool _isApplyingUndoRedo;
        private EstimateItem _pendingCellItem;
        private string _pendingCellProperty;
        private object _pendingCellOldValue;
        private System.Windows.Input.ICommand _undoCommand;
        private System.Windows.Input.ICommand _redoCommand;
        private System.Windows.Input.ICommand _jumpToUndoHistoryCommand;

        /// <summary>Kho công tác doanh nghiệp (sidecar), tạo khi dùng lần đầu.</summary>
        private CompanyNormStore CompanyStore
            => _companyStore ??= new CompanyNormStore(null);

        /// <summary>
        /// Created on first read and cached, so bindings always get the same command instance.
        /// </summary>
        public System.Windows.Input.ICommand ExportCompanyNormsCommand => _exportCompanyNormsCommand
            ??= new RelayCommand(_ => ExportCompanyNorms());

        public System.Windows.Input.ICommand ImportCompanyNormsCommand => _importCompanyNormsCommand
            ??= new RelayCommand(_ => ImportCompanyNorms());

        /// <summary>
        /// Returns the first window whose IsActive is true, or null when there is no running
        /// Application or no window is active. It is used only as a dialog Owner, and a null owner
        /// just leaves the dialog unowned.
        /// </summary>
        private static Window ActiveWindow
        {
            get
            {
                var app = Application.Current;
                if (app == null) return null;
                return app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
            }
        }

        /// <summary>
        /// Mirror công tác doanh nghiệp ra sidecar (best-effort, lỗi được bỏ qua).
        /// </summary>
        public void MirrorNormToCompanyStore(NormItem norm)
        {
            // A null norm is ignored. Any exception from Upsert is swallowed, so a failed mirror
            // never interrupts the edit that called this.
            if (norm == null) return;
            try { CompanyStore.Upsert(norm); }
            catch (Exception) { /* mirror là best-effort */ }
        }

        private void ExportCompanyNorms()
        {
            // Export needs the norm library, because the norms to export come from its
            // ProjectNorms list.
            if (_normLibrary == null)
            {
                BTMessage.Show("Chưa sẵn sàng thư viện định mức.", "Xuất công tác");
                return;
            }

            var norms = _normLibrary.ProjectNorms();
            // With nothing to export, the user is told to create norms first and no dialog opens.
            if (norms.Count == 0)
            {
                BTMessage.Show("Chưa có công tác doanh nghiệp nào để xuất.\n\n" +
                               "Hãy dùng \"Tạo công tác\" để tạo các công tác hay dùng của công ty trước, rồi xuất sang máy khác.",
                    "Xuất công tác");
                return;
            }

            // Hộp thoại mở tại Documents\GalvoFen_CongTac cho dễ tìm.
            string dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments),
                "GalvoFen_CongTac");
            // CreateDirectory does nothing when the folder already exists, so this is safe to
            // repeat on every export.
            System.IO.Directory.CreateDirectory(dir);
            var dlg = new SaveFileDialog
            {
                Title = "Xuất công tác doanh nghiệp",
                Filter = "Gói công tác GalvoFen (*.inbnorm)|*.inbnorm",
                FileName = $"CongTac_{System.DateTime.Now:yyyyMMdd_HHmm}.inbnorm",
                InitialDirectory = dir
            };
            // ShowDialog returns a nullable bool, and only an explicit true, not false or null,
            // goes on to write the file.
            if (dlg.ShowDialog() != true) return;

            try
            {
                // The machine name is stored as the exporter. Import later shows it as the package
                // source in its confirmation prompt.
                CompanyNormStore.ExportPackage(dlg.FileName, norms, System.Environment.MachineName);
            }
            catch (System.Exception ex)
            {
                BTMessage.ShowError("Lỗi khi xuất: " + ex.Message, ex, "Xuất công tác");
                // On failure the method returns before the status message, so StatusMessage
                // reports only successful exports.
                return;
            }

            StatusMessage = $"Đã xuất {norms.Count} công tác → {System.IO.Path.GetFileName(dlg.FileName)}.";
            BTMessage.Show(
                $"Đã xuất {norms.Count} công tác ra file:\n{dlg.FileName}\n\n" +
                $"Copy file này sang máy khác và bấm \"Nhập công tác\" để đồng bộ.",
                "Xuất công tác");
        }

        private void ImportCompanyNorms()
        {
            // Import needs the library both to count overwrites and to receive the norms.
            if (_normLibrary == null)
            {
                BTMessage.Show("Chưa sẵn sàng thư viện định mức.", "Nhập công tác");
                return;
            }

            var dlg = new OpenFileDialog
            {
                Title = "Nhập công tác doanh nghiệp",
                Filter = "Gói công tác GalvoFen (*.inbnorm)|*.inbnorm|Tất cả file (*.*)|*.*",
                CheckFileExists = true
            };
            if (dlg.ShowDialog() != true) return;

            // ReadPackage reports problems through result.Ok and result.Error rather than throwing
            // here, so a bad file ends with an error box.
            var result = CompanyNormStore.ReadPackage(dlg.FileName);
            if (!result.Ok)
            {
                BTMessage.Show("Không đọc được gói công tác:\n" + result.Error, "Nhập công tác", MessageButtons.OK, MessageInfo.Error);
                return;
            }
            if (result.Norms.Count == 0)
            {
                BTMessage.Show("Gói không chứa công tác nào.", "Nhập công tác");
                return;
            }

            // Preview: đếm định mức sẽ thêm (mới) và sẽ ghi đè (trùng mã) trên máy hiện tại.
            int overwrites = result.Norms.Count(n => _normLibrary.GetProjectNorm(n.Code) != null);
            int adds = result.Norms.Count - overwrites;
            string src = string.IsNullOrWhiteSpace(result.ExportedBy) ? "" : $"Nguồn: {result.ExportedBy}\n";
            // The export time is stored in UTC and shown in local time. When it is missing, the
            // line is simply left out of the prompt.
            string when = result.ExportedAtUtc.HasValue
                ? $"Xuất lúc: {result.ExportedAtUtc.Value.ToLocalTime():dd/MM/yyyy HH:mm}\n" : "";

            // Anything other than OK cancels the import before the library is touched.
            if (BTMessage.Show(
                    $"Gói chứa {result.Norms.Count} công tác:\n" +
                    $"  • {adds} công tác MỚI\n" +
                    $"  • {overwrites} công tác TRÙNG mã (sẽ ghi đè bản hiện tại)\n\n" +
                    src + when + "\nTiếp tục nhập?",
                    "Nhập công tác", MessageButtons.OKCancel, MessageInfo.Question) != MessageResult.OK)
                return;

            int ok = 0;
            var errors = new List<string>();
            // Mọi công tác nhập vào đều mang phạm vi Dự án, bất kể phạm vi gốc trong gói.
            foreach (var n in result.Norms)
            {
                try
                {
                    // Scope is forced to Project before AddOverride, whatever scope the package
                    // carried. A norm that throws is recorded by code and message, and the loop
                    // continues with the rest.
                    n.Scope = NormScope.Project;
                    _normLibrary.AddOverride(n);
                    ok++;
                }
                catch (System.Exception ex)
                {
                    errors.Add($"• {n.Code}: {ex.Message}");
                }
            }

            // Lưu một lần cho cả lô.
            try { CompanyStore.SaveAll(_normLibrary.ProjectNorms(), null); }
            catch (Exception) { /* ignore */ }

            // Chỉ cập nhật lại hiển thị tổng.
            NotifyAllTotalsChanged();

            // The count shows successes out of the package total, so 10/12 means two entries
            // failed and are listed below.
            string msg = $"Đã nhập {ok}/{result.Norms.Count} công tác.";
            // Every failure is counted in the message, but only the first 10 error lines are shown
            // to keep the dialog short.
            if (errors.Count > 0)
                msg += $"\n\n{errors.Count} công tác lỗi:\n" + string.Join("\n", errors.Take(10));

            // The status line is set even when some entries failed; the dialog icon switches to
            // Warning in that case.
            StatusMessage = $"Đã nhập {ok} công tác từ {System.IO.Path.GetFileName(dlg.FileName)}.";
            BTMessage.Show(msg, "Nhập công tác",
                MessageButtons.OK, errors.Count > 0 ? MessageInfo.Warning : MessageInfo.Information);
        }

        // ===== Bộ công tác theo loại dự án (Quản lý bộ công tác / Tạo nhanh) =====

        /// <summary>Kho bộ công tác theo loại dự án.</summary>
        private ProjectTemplateStore ProjectTemplateStore
            => _projectTemplateStore ??= new ProjectTemplateStore(null);

        public System.Windows.Input.ICommand QuickCreateCommand => _quickCreateCommand
            ??= new RelayCommand(_ => QuickCreate());

        public System.Windows.Input.ICommand ManageProjectTemplatesCommand => _manageProjectTemplatesCommand
            ??= new RelayCommand(_ => ManageProjectTemplates());

        public System.Windows.Input.ICommand OpenConstructionMatrixCommand { get; private set; }

        /// <summary>
        /// OpenConstructionMatrixCommand is not lazy like the other commands. It stays null until
        /// this method runs, so it must be called before views bind to it.
        /// </summary>
        private void InitConstructionModule()
        {
            OpenConstructionMatrixCommand = new RelayCommand(_ => OpenConstructionMatrix());
        }

        /// <summary>
        /// Tạo nhanh: chọn các mục trong bộ công tác theo loại dự án rồi sinh công tác
        /// vào phiên bản dự toán đang mở.
        /// </summary>
        private void QuickCreate()
        {
            // Generated items go into the active version, so there must be an open project with an
            // active version.
            if (_project?.ActiveVersion == null)
            {
                BTMessage.Show("Chưa có phiên bản dự toán để thêm công tác.",
                    "Tạo nhanh");
                return;
            }

            // When no template sets exist, the user may open the manager. Either way this call
            // then returns, so Quick Create has to be run again after sets are made.
            var sets = ProjectTemplateStore.LoadAll();
            if (sets.Count == 0)
            {
                if (BTMessage.Show(
                        "Chưa có bộ công tác theo loại dự án nào.\n\n" +
                        "Mở \"Quản lý bộ\" để tạo bộ công tác điển hình (nhà DD cấp II, cầu đường, nhà xưởng…) ngay bây giờ?",
                        "Tạo nhanh", MessageButtons.YesNo) == MessageResult.Yes)
                    ManageProjectTemplates();
                return;
            }

            // The dialog gets the template sets and the norm library so the user can pick items.
            // The picks are read back only when it closes with true.
            var dlg = new QuickCreateDialog(sets, _normLibrary) { Owner = ActiveWindow };
            if (dlg.ShowDialog() != true) return;
            var picks = dlg.SelectedItems;
            // A null or empty selection is treated like a cancel and creates nothing.
            if (picks == null || picks.Count == 0) return;

            GenerateFromPicks(picks);
        }

        /// <summary>
        /// Sinh công tác từ các mục đã chọn (gán định mức + khối lượng), tính lại tổng
        /// và báo các mã không tìm thấy trong thư viện.
        /// </summary>
        private void GenerateFromPicks(IReadOnlyList<QuickCreatePick> picks)
        {
            // Repeats the active-version check because this method can be reached without going
            // through QuickCreate's checks.
            if (_project?.ActiveVersion == null) return;
            int created = 0;
            var missing = new List<string>();
            EstimateItem firstNew = null;

            // All items are added inside the SuppressAutoAppend scope. The using ends that scope
            // even if an add throws.
            using (SuppressAutoAppend())
            {
                foreach (var pick in picks)
                {
                    // The code is trimmed and a null code becomes empty. Empty codes are skipped
                    // silently and are not reported as missing.
                    string code = (pick.NormCode ?? "").Trim();
                    if (string.IsNullOrEmpty(code)) continue;
                    // A code the library cannot resolve is collected into missing and reported at
                    // the end instead of creating a blank item.
                    var norm = _normLibrary?.Resolve(code);
                    if (norm == null) { missing.Add(code); continue; }

                    // The pick's display name wins over the norm name when it is not blank. A zero
                    // or negative quantity becomes 0. The pick's group is stored in Notes, and the
                    // pricing date is copied from the active version.
                    var item = new EstimateItem
                    {
                        Name = string.IsNullOrWhiteSpace(pick.DisplayName) ? norm.Name : pick.DisplayName,
                        Unit = norm.Unit,
                        Quantity = pick.Quantity > 0 ? pick.Quantity : 0,
                        PricingDate = _project.ActiveVersion.PricingDate,
                        Notes = pick.Group ?? ""
                    };
                    // The item is hooked before it joins the collection and before the norm is
                    // assigned, so the changes made by AssignNormToItem reach the view model's
                    // handlers.
                    HookItem(item);
                    _project.ActiveVersion.Items.Add(item);
                    AssignNormToItem(item, norm);
                    // Overwritten on every pass, so after the loop this holds the most recently
                    // created item, which is the one that gets selected. It stays null when
                    // nothing was created.
                    firstNew = item;
                    created++;
                }
            }

            // Runs once after the batch rather than per item. It is called even when firstNew is
            // null.
            NotifyPossibleRowFilled(firstNew);
            if (firstNew != null) SelectedItem = firstNew;
            // Totals are recomputed before change notification so that the UI reads fresh values,
            // and only then is a save scheduled.
            _project.RecomputeTotals();
            NotifyAllTotalsChanged();
            DebounceSave();

            string msg = $"Đã tạo {created} công tác.";
            if (missing.Count > 0)
            {
                msg += $"\n\n{missing.Count} mã KHÔNG tìm thấy trong thư viện (bỏ qua):\n" +
                       string.Join("\n", missing.Take(15).Select(c => "  • " + c));
                // At most 15 missing codes are listed. For example, 18 missing codes show 15 lines
                // plus a note for the remaining 3.
                if (missing.Count > 15) msg += $"\n  … và {missing.Count - 15} mã khác.";
                msg += "\n\nGợi ý: tạo các mã này qua \"Tạo công tác\" hoặc nhập gói công tác doanh nghiệp (.inbnorm) rồi sinh lại.";
            }
            StatusMessage = $"Tạo nhanh: {created} công tác" + (missing.Count > 0 ? $", {missing.Count} mã thiếu." : ".");
            BTMessage.Show(msg, "Tạo nhanh theo loại dự án",
                MessageButtons.OK, missing.Count > 0 ? MessageInfo.Warning : MessageInfo.Information);
        }

        private void ManageProjectTemplates()
        {
            // The manager works directly on the shared template store, so sets saved there are
            // what the next LoadAll in QuickCreate returns.
            var dlg = new ProjectTemplateManagerDialog(ProjectTemplateStore, _normLibrary) { Owner = ActiveWindow };
            dlg.ShowDialog();
        }

        public DirectCostMethodOption SelectedDirectCostMethod
        {
            get => _selectedDirectCostMethod;
            set
            {
                // SetProperty returns false when the value is unchanged, which stops the project
                // write and the status update.
                if (!SetProperty(ref _selectedDirectCostMethod, value)) return;
                if (_loadingGeneralCostRegulation) return;
                if (_project == null || value == null) return;
                // Only the method is written to the project here; this setter does not recompute
                // or save.
                _project.DirectCostMethod = value.Method;
                StatusMessage = value.Method == DirectCostMethod.Compensation
                    ? "Chi phí trực tiếp: phương pháp Bù chênh lệch (nhập CL_VL/NC/M)."
                    : "Chi phí trực tiếp: theo giá thị trường (CL = 0).";
            }
        }

        private void SyncDirectCostMethodFromProject()
        {
            // The backing field is assigned directly and notification is raised under the guard,
            // so the UI shows the project's method without the setter writing it back.
            _loadingGeneralCostRegulation = true;
            try
            {
                // A missing project falls back to MarketPrice. If no option matches, the first
                // option is used, or null when the list is empty.
                var method = _project?.DirectCostMethod ?? DirectCostMethod.MarketPrice;
                _selectedDirectCostMethod = DirectCostMethodOptions.FirstOrDefault(o => o.Method == method)
                    ?? DirectCostMethodOptions.FirstOrDefault();
                OnPropertyChanged(nameof(SelectedDirectCostMethod));
            }
            finally
            {
                _loadingGeneralCostRegulation = false;
            }
        }

        public GeneralCostRegulation SelectedGeneralCostRegulation
        {
            get => _selectedGeneralCostRegulation;
            set
            {
                // The guard check comes after SetProperty, so the new value is still stored and
                // shown during a programmatic load.
                if (!SetProperty(ref _selectedGeneralCostRegulation, value)) return;
                if (_loadingGeneralCostRegulation) return;
                if (_project == null || value == null) return;
                // The code is written to the project first, because RefreshGeneralCostBasisOptions
                // reads _project.GeneralCostRegulationCode to decide which bases are allowed.
                _project.GeneralCostRegulationCode = value.Code;
                // Đổi văn bản có thể làm thay đổi các cơ sở áp dụng — kiểm tra lại lựa chọn.
                RefreshGeneralCostBasisOptions();
                UpdateConsultingRates();
                RefreshConstructionGuide();
                RequestSave();
                // TempWorksSeparate picks the longer message explaining that temporary works are
                // computed separately with VAT.
                StatusMessage = value.TempWorksSeparate
                    ? $"Đã đổi văn bản Chi phí chung: {value.DisplayName}. Nhà tạm (LT) tính riêng: G × tỉ lệ × (1 + thuế GTGT); bấm \"Tỉ lệ theo văn bản\" để xem tỉ lệ TT, TL, LT gợi ý."
                    : $"Đã đổi văn bản Chi phí chung: {value.DisplayName}";
            }
        }

        /// <summary>
        /// Any basis other than LaborCost gets the direct-cost label, so callers should only pass
        /// the two bases listed below.
        /// </summary>
        private static GeneralCostBasisOption MakeBasisOption(GeneralCostBasis b) => new GeneralCostBasisOption
        {
            Basis = b,
            Display = b == GeneralCostBasis.LaborCost
                ? "Theo Chi phí nhân công (công tác đặc thù)"
                : "Theo Chi phí trực tiếp (công trình thường)"
        };

        /// <summary>
        /// Dựng lại danh sách cơ sở tính cho hợp lệ với văn bản / trường hợp / nhóm công
        /// trình hiện tại. <c>TotalDirect</c> (Chi phí trực tiếp) LUÔN được giữ lại. Bổ sung
        /// <c>LaborCost</c> (Chi phí nhân công) khi văn bản & trường hợp được chọn cho phép.
        /// Giữ lựa chọn cũ nếu vẫn có, không thì chuyển về mục đầu tiên và ghi lại vào dự án.
        /// </summary>
        private void RefreshGeneralCostBasisOptions()
        {
            // The basis to keep is the current selection if there is one, otherwise the project's
            // stored basis, and TotalDirect as a last resort.
            var prevBasis = _selectedGeneralCostBasis?.Basis ?? _project?.GeneralCostBasis
                            ?? GeneralCostBasis.TotalDirect;
            GeneralCostBasisOptions.Clear();
            // Without a project the list starts empty and ends up holding only TotalDirect.
            var available = _project == null
                ? new List<GeneralCostBasis>()
                : _estimateService.GetAvailableGeneralCostBases(
                    _project.GeneralCostRegulationCode, _project.WorkType,
                    _project.GeneralCostSubCaseKey).ToList();
            // TotalDirect is always made available even when the service does not return it, so
            // the option list is never empty.
            if (!available.Contains(GeneralCostBasis.TotalDirect))
                available.Insert(0, GeneralCostBasis.TotalDirect);
            // Chỉ hiện 2 cơ sở này.
            foreach (var basis in new[] { GeneralCostBasis.TotalDirect, GeneralCostBasis.LaborCost })
                if (available.Contains(basis)) GeneralCostBasisOptions.Add(MakeBasisOption(basis));
            // If the previous basis is no longer offered, for example LaborCost after switching to
            // a regulation that returns only TotalDirect, the selection falls back to the first
            // option, which is TotalDirect.
            var selected = GeneralCostBasisOptions.FirstOrDefault(o => o.Basis == prevBasis)
                           ?? GeneralCostBasisOptions.FirstOrDefault();

            // Under the guard, the selection is written directly and the project is updated only
            // when its basis differs. This sync therefore does not trigger UpdateConsultingRates
            // the way a user change does.
            _loadingGeneralCostRegulation = true;
            try
            {
                _selectedGeneralCostBasis = selected;
                OnPropertyChanged(nameof(SelectedGeneralCostBasis));
                if (selected != null && _project != null && _project.GeneralCostBasis != selected.Basis)
                    _project.GeneralCostBasis = selected.Basis;
            }
            finally
            {
                _loadingGeneralCostRegulation = false;
            }
        }

        public GeneralCostBasisOption SelectedGeneralCostBasis
        {
            get => _selectedGeneralCostBasis;
            set
            {
                // While a load is in progress the new value is only stored, and the project and
                // rates are left alone.
                if (!SetProperty(ref _selectedGeneralCostBasis, value)) return;
                if (_loadingGeneralCostRegulation) return;
                if (_project == null || value == null) return;
                // The project basis is changed and rates are recalculated. Unlike the regulation
                // setter, this path does not call RequestSave.
                _project.GeneralCostBasis = value.Basis;
                UpdateConsultingRates();
                StatusMessage = value.Basis == GeneralCostBasis.LaborCost
                    ? "Chi phí chung: chuyển sang cơ sở Chi phí nhân công (tra theo chi phí nhân công)."
                    : "Chi phí chung: chuyển sang cơ sở Chi phí trực tiếp.";
            }
        }

        /// <summary>
        /// Trường hợp đặc thù của văn bản Chi phí chung; bình thường là trường hợp
        /// công trình thông thường.
        /// </summary>
        public GeneralCostSubCase SelectedGeneralCostSubCase
        {
            get => _selectedGeneralCostSubCase;
            set
            {
                // Stores the new selection; the steps below run only for real user changes.
                if (!SetProperty(ref _selectedGeneralCostSubCase, value)) return;
                if (_loadingGeneralCostRegulation) return;
                if (_project == null || value == null) return;
                // The key is stored before the refresh because the available bases are queried
                // with _project.GeneralCostSubCaseKey.
                _project.GeneralCostSubCaseKey = value.SubCaseKey;
                // Trường hợp đặc thù có thể giới hạn cơ sở tính — cơ sở nào còn hợp lệ thì
                // giữ, không thì chuyển về cơ sở thông thường.
                RefreshGeneralCostBasisOptions();
                UpdateConsultingRates();
                StatusMessage = value.IsNormal
                    ? "Chi phí chung: công trình thông thường."
                    : $"Chi phí chung: áp trường hợp đặc thù - {value.Display}";
            }
        }

        /// <summary>
        /// Có trường hợp đặc thù trong văn bản Chi phí chung của nhóm công trình đang
        /// chọn hay không.
        /// </summary>
        public bool HasGeneralCostSubCases =>
            GeneralCostSubCaseRegistry.HasSubCases(CurrentGroupCode());

        /// <summary>
        /// Returns the group part of the project's work-type code, or an empty string when there is
        /// no project or the decoded group is null.
        /// </summary>
        private string CurrentGroupCode()
        {
            if (_project == null) return "";
            var (g, _, _) = WorkTypeRegistry.DecodeCode(_project.WorkType);
            return g ?? "";
        }

        /// <summary>
        /// Nạp lại các trường hợp đặc thù theo nhóm công trình hiện tại, giữ lựa chọn
        /// của dự án nếu còn, rồi dựng lại danh sách cơ sở tính.
        /// </summary>
        private void LoadGeneralCostSubCases()
        {
            // The guard stops filling the options and restoring the selection from writing back
            // through the sub-case setter.
            _loadingGeneralCostRegulation = true;
            try
            {
                GeneralCostSubCaseOptions.Clear();
                foreach (var subCase in GeneralCostSubCaseRegistry.OptionsFor(CurrentGroupCode()))
                    GeneralCostSubCaseOptions.Add(subCase);
                // The project's key is kept if it is among the options for the current group.
                // Otherwise the first option is chosen and its key is written back to the project.
                // With no options, the selection is null and the project is left unchanged.
                string key = _project?.GeneralCostSubCaseKey ?? "";
                var selected = GeneralCostSubCaseOptions.FirstOrDefault(o => o.SubCaseKey == key)
                               ?? GeneralCostSubCaseOptions.FirstOrDefault();
                _selectedGeneralCostSubCase = selected;
                if (selected != null && _project != null && _project.GeneralCostSubCaseKey != selected.SubCaseKey)
                    _project.GeneralCostSubCaseKey = selected.SubCaseKey;
                OnPropertyChanged(nameof(SelectedGeneralCostSubCase));
                // HasGeneralCostSubCases is computed on every read, so it has to be announced here
                // after the group's options change.
                OnPropertyChanged(nameof(HasGeneralCostSubCases));
            }
            finally
            {
                _loadingGeneralCostRegulation = false;
            }
            // Called after the guard is cleared; RefreshGeneralCostBasisOptions sets and clears
            // the same flag itself. The sub-case key is already settled at this point, so the
            // bases are filtered against it.
            RefreshGeneralCostBasisOptions();
        }
    }
}
