/*
 * A modal WPF window that lists estimate projects from the project database, edits each project's
 * pricing and regulation settings in a detail form, and tells its caller whether to open an
 * existing project or create a new one. Selecting a grid row copies a ProjectInfo into the form.
 * Form edits set a dirty flag, and Apply writes them back to the entity and then to the row. The
 * _syncingFromEntity guard keeps programmatic form filling from counting as a user edit. Buttons
 * shown only to internal licence holders import price lists, norms, regulation seed files and
 * machine-shift specs, or rebuild the master database, and refresh the in-memory engines
 * afterwards so the changes take effect without a restart.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalvoFen.Behaviors;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.Services.Seeds;

namespace GalvoFen.Estimate
{
    public partial class ProjectManagerDialog : Window
    {
        /// <summary>
        /// Not readonly: a master DB reset reopens EstimateContext and replaces both this
        /// repository and _ctx with ones built on the reopened project database.
        /// </summary>
        private EstimateRepository _repository;
        /// <summary>
        /// Project database context; every grid load, apply and rename reads and writes through it.
        /// </summary>
        private EstimateDbContext _ctx;
        /// <summary>
        /// True while code fills or clears the form; each combo and checkbox handler returns early
        /// when it is set, so filling neither marks the form dirty nor fires cascades such as
        /// picking the first subtype or a province's default labour region.
        /// </summary>
        private bool _syncingFromEntity = false;
        /// <summary>
        /// Set by any user edit on the form and cleared after apply, revert, refill or discard;
        /// while it is set, switching rows, opening a project or cancelling asks the user first.
        /// </summary>
        private bool _isDirty = false; // Có thay đổi chưa apply?

        /// <summary>
        /// When Open is used this holds the chosen project's Id; when a new project is requested,
        /// BtnNew_Click puts the spec's name here instead.
        /// </summary>
        public string? SelectedProjectId { get; private set; }
        /// <summary>
        /// True only when the dialog closes through the new-project path; the caller then reads
        /// CreatedSpec rather than opening an existing Id.
        /// </summary>
        public bool IsNewProject { get; private set; }
        /// <summary>
        /// The name and default settings entered in NewProjectDialog; set together with
        /// IsNewProject just before the window closes with DialogResult true.
        /// </summary>
        public NewProjectSpec? CreatedSpec { get; private set; }

        /// <summary>
        /// Backs the grid; rows are ProjectInfo snapshots built by LoadProjects and edited in place
        /// by ApplyChangesTo.
        /// </summary>
        public ObservableCollection<ProjectInfo> Projects { get; } = new ObservableCollection<ProjectInfo>();

        /// <summary>
        /// Throws ArgumentNullException when ctx is null, before any database work is done.
        /// </summary>
        public ProjectManagerDialog(EstimateDbContext ctx)
        {
            InitializeComponent();
            _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
            _repository = new EstimateRepository(_ctx);

            // The grid is bound before LoadProjects fills the collection, so the rows and the
            // initial selection show up as they are added.
            DgProjects.ItemsSource = Projects;
            // The combos must have their ItemsSource before LoadProjects selects the first row,
            // because FillDetailFrom looks up regulation items in those sources by code.
            InitializeDetailCombos();
            LoadProjects();
            // Runs after loading so that the licence-dependent layout is applied to a grid that is
            // already populated.
            ApplyRoleVisibility();
        }

        #region Internal license gating — users mở dialog chỉ thấy list + nút Mở/Chọn

        /// <summary>
        /// External user: ẩn nhóm Data + Import; nhóm Info (license) kéo dài phủ phần còn lại.
        /// Internal user: hiện đủ — Data, Import và Info ở cột cuối.
        /// </summary>
        private void ApplyRoleVisibility()
        {
            // Reads the licence role once and uses it for the group visibility, the column
            // placement and the status text.
            var isInternal = GalvoFen.License.LicenseService.Current.IsInternal;
            var collapsedOrVisible = isInternal ? Visibility.Visible : Visibility.Collapsed;
            GrpData.Visibility = collapsedOrVisible;
            GrpImport.Visibility = collapsedOrVisible;

            // External: Info group bắt đầu từ cột 1 và phủ 3 cột (chỗ của Data + Import).
            // Internal: Info ở cột 3, sau Data (cột 1) và Import (cột 2).
            Grid.SetColumn(GrpInfo, isInternal ? 3 : 1);
            // The Info group moves together with its span: columns 3/1 for internal users, 1/3 for
            // external users, so it never overlaps the visible Data and Import groups.
            Grid.SetColumnSpan(GrpInfo, isInternal ? 1 : 3);

            // Passes the same role value so the status text agrees with the layout that was just
            // set.
            UpdateLicenseStatusText(isInternal);
        }

        private void UpdateLicenseStatusText(bool isInternal)
        {
            // Kept as a local so the expiry, tier and error fields below all come from the same
            // Current instance.
            var ls = GalvoFen.License.LicenseService.Current;

            // Internal users see only the activation button label; the status line stays hidden.
            if (isInternal)
            {
                // Internal user: text phụ — trạng thái chi tiết đã xem trong ActivationDialog
                TxtLicenseStatus.Visibility = Visibility.Collapsed;
                // Internal users always get the activation label, whatever state the licence is
                // in.
                BtnLicense.Content = "Kích hoạt license...";
                return;
            }

            // External user: 2 trạng thái khác nhau, nút đổi nhãn theo đúng hành động sẽ mở.
            TxtLicenseStatus.Visibility = Visibility.Visible;
            // Resets any colour left from an earlier call; this method runs again after the
            // licence dialog closes, and only some branches below set OrangeRed, so without the
            // reset a stale red would remain.
            TxtLicenseStatus.ClearValue(TextBlock.ForegroundProperty);

            // An unactivated licence takes priority over the tier and expiry display; the last
            // activation error goes into the tooltip.
            if (ls.NeedsActivation)
            {
                BtnLicense.Content = "Kích hoạt license...";
                TxtLicenseStatus.Text = "⚠ Chưa kích hoạt - bấm \"Kích hoạt license...\" để nhập license key.";
                TxtLicenseStatus.Foreground = Brushes.OrangeRed;
                TxtLicenseStatus.ToolTip = ls.LastError;
                return;
            }

            // From here on the licence is activated, so the button opens the info view and the
            // error tooltip is dropped.
            BtnLicense.Content = "Thông tin license...";
            TxtLicenseStatus.ToolTip = null;

            // Any tier string other than exactly "full" is labelled as trial.
            var tierLabel = ls.Tier == "full" ? "Bản Full" : "Bản dùng thử (Trial)";
            if (ls.LicenseExpiresUtc.HasValue)
            {
                // Rounds the remaining time up to whole days: an expiry 2.3 days ahead gives 3,
                // shown in OrangeRed because 3 ≤ 7; an expiry 0.4 days in the past gives
                // Ceiling(-0.4) = 0, which takes the expired branch.
                var days = (int)Math.Ceiling((ls.LicenseExpiresUtc.Value - DateTime.UtcNow).TotalDays);
                // The displayed date is converted from the stored UTC value to local time before
                // it is formatted.
                var untilText = ls.LicenseExpiresUtc.Value.ToLocalTime().ToString("dd/MM/yyyy");
                // Zero or negative days counts as expired, so a licence that ran out earlier today
                // is already reported as expired.
                if (days <= 0)
                {
                    TxtLicenseStatus.Text = $"{tierLabel} · đã hết hạn ({untilText})";
                    TxtLicenseStatus.Foreground = Brushes.OrangeRed;
                }
                else
                {
                    TxtLicenseStatus.Text = $"{tierLabel} · còn {days} ngày (hết hạn {untilText})";
                    // A week or less left turns the text OrangeRed; longer periods keep the
                    // default foreground restored above.
                    if (days <= 7)
                    {
                        TxtLicenseStatus.Foreground = Brushes.OrangeRed;
                    }
                }
            }
            else
            {
                // Seat/trial không giới hạn ngày
                TxtLicenseStatus.Text = $"{tierLabel} · không giới hạn thời gian";
            }
        }

        #endregion

        #region Combos init

        /// <summary>
        /// Fills the static lookups first, then the regulation combos that depend on the shared
        /// master DB; if that DB is missing those combos stay empty.
        /// </summary>
        private void InitializeDetailCombos()
        {
            CbGroup.ItemsSource = WorkTypeRegistry.Groups;
            CbLevel.ItemsSource = WorkTypeRegistry.Levels;
            CbProvince.ItemsSource = ProvinceRegistry.All;
            CbLaborRegion.ItemsSource = ProvinceRegistry.LaborRegions;
            CbLaborPriceLevel.ItemsSource = LaborPricingCatalog.LevelOptions;

            // The regulation lists come from the app-wide master DB, not from the project context
            // held in _ctx.
            var masterDb = App.SharedMasterDb;

            if (masterDb != null)
            {
                // Each regulation source sits in its own try/catch, so one failing catalogue
                // leaves just its own combo empty; inactive regulations are included so a project
                // that still references one can show it.
                try { var consultingSvc = new ConsultingFeeService(masterDb); CbConsultingReg.ItemsSource = consultingSvc.GetRegulations(includeInactive: true); } catch { }
                try { var pmSvc = new ProjectMgmtFeeService(masterDb); CbProjectMgmtReg.ItemsSource = pmSvc.GetRegulations(includeInactive: true); } catch { }
                try { var otherSvc = new OtherCostFeeService(masterDb); CbOtherCostReg.ItemsSource = otherSvc.GetRegulations(includeInactive: true); } catch { }
                // Machine-shift regulations are distinct values taken from the catalogue
                // singleton, which may be null; FillDetailFrom and ApplyChangesTo handle them as
                // plain strings.
                try { var mcCat = MachineShiftSpecCatalog.Instance; if (mcCat != null) CbMachineShiftReg.ItemsSource = mcCat.DistinctRegulations(); } catch { }
            }
        }

        #endregion

        #region Load grid

        /// <summary>
        /// Rebuilds the grid rows from the database, counting versions and estimate items for each
        /// project, then selects the first row or clears the form.
        /// </summary>
        private void LoadProjects()
        {
            // Clearing the collection can change the grid selection before the new rows are added.
            Projects.Clear();

            // 0.6.0: một dự án giờ chỉ giữ DUY NHẤT 1 bản tính (single estimate). Những project
            // tạo trước bản sửa này có thể còn nhiều dòng trong DB → chỉ hiển thị đúng 1 (cái mới cập nhật
            // nhất).
            var raw = _ctx.Projects.AsQueryable().OrderByDescending(p => p.UpdatedAt).ToList();
            // At most one row is kept, the most recently updated project, because raw is sorted
            // newest first; with three projects in the database the grid shows one.
            var projects = raw.Count > 1 ? raw.Take(1).ToList() : raw;
            foreach (var p in projects)
            {
                // Versions are counted, and their Ids collected, per project; the item count then
                // covers items in all of that project's versions.
                var versionCount = _ctx.Versions.Count(v => v.ProjectId == p.Id);
                var versionIds = _ctx.Versions.Where(v => v.ProjectId == p.Id).Select(v => v.Id).ToList();
                // The Contains over the in-memory Id list filters items by membership in this
                // project's versions; a project with no versions gets 0.
                var itemCount = _ctx.Items.Count(i => versionIds.Contains(i.VersionId));

                Projects.Add(new ProjectInfo
                {
                    Id = p.Id,
                    Name = p.Name,
                    ProvinceCode = p.ProvinceCode,
                    WardCode = p.WardCode,
                    AutoApplyLocalPrice = p.AutoApplyLocalPrice,
                    LaborRegion = p.LaborRegion,
                    LaborPriceLevel = p.LaborPriceLevel,
                    WorkType = p.WorkType,
                    ConsultingRegulationCode = p.ConsultingRegulationCode,
                    ProjectMgmtRegulationCode = p.ProjectMgmtRegulationCode,
                    OtherCostRegulationCode = p.OtherCostRegulationCode,
                    MachineShiftRegulationCode = p.MachineShiftRegulationCode,
                    VersionCount = versionCount,
                    ItemCount = itemCount,
                    UpdatedAt = p.UpdatedAt
                });
            }

            // The count shown matches the rows actually displayed, not the number of projects in
            // the database.
            TxtCount.Text = $"({Projects.Count} dự án)";

            // Selecting index 0 raises SelectionChanged, which fills the form; with no rows the
            // form is cleared here directly.
            if (Projects.Count > 0)
                DgProjects.SelectedIndex = 0;
            else
                ClearDetail();
        }

        #endregion

        #region Selection & Detail

        /// <summary>
        /// Handles unsaved edits for the row being left, then loads the newly selected row into the
        /// form or clears it.
        /// </summary>
        private void DgProjects_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Nếu có thay đổi chưa apply → cảnh báo
            if (_isDirty)
            {
                // The row being left is taken from RemovedItems; at this point the form still
                // shows its values, which is why ApplyChangesTo can read them for that row.
                var removed = e.RemovedItems.Count > 0 ? e.RemovedItems[0] as ProjectInfo : null;
                if (removed != null)
                {
                    var res = BTMessage.Show(
                        $"Bạn có thay đổi chưa lưu cho \"{removed.Name}\".\n\nÁp dụng thay đổi?",
                        "Thay đổi chưa lưu", MessageButtons.YesNoCancel, MessageInfo.Question);
                    // Cancel puts the old row back as the selection and keeps the form and the
                    // dirty flag as they are.
                    if (res == MessageResult.Cancel)
                    {
                        // The handler is detached while the selection is restored so the restore
                        // does not re-enter this method and ask the same question again.
                        DgProjects.SelectionChanged -= DgProjects_SelectionChanged;
                        DgProjects.SelectedItem = removed;
                        DgProjects.SelectionChanged += DgProjects_SelectionChanged;
                        return;
                    }
                    // Yes saves the form to the row being left; No drops the edits. In both cases
                    // the dirty flag is cleared below.
                    if (res == MessageResult.Yes)
                        ApplyChangesTo(removed);
                }
                ClearDirty();
            }

            var pi = DgProjects.SelectedItem as ProjectInfo;
            // Choosing is possible only when a ProjectInfo row is selected.
            BtnSelect.IsEnabled = pi != null;
            TxtSelected.Text = pi != null ? $"Đã chọn: {pi.Name} (Id: {pi.Id})" : "";

            if (pi == null)
            {
                ClearDetail();
                return;
            }
            // Refilling the form also clears the dirty flag, which FillDetailFrom does in its
            // finally block.
            FillDetailFrom(pi);
        }

        /// <summary>
        /// Copies a ProjectInfo into every form control under the sync guard, then marks the form
        /// clean, including when a lookup throws.
        /// </summary>
        private void FillDetailFrom(ProjectInfo pi)
        {
            _syncingFromEntity = true;
            try
            {
                FormPanel.IsEnabled = true;
                TxtDetailName.Text = pi.Name;
                TxtDetailMeta.Text = $"Id: {pi.Id} · {pi.VersionCount} version · {pi.ItemCount} dòng";

                // The stored work-type code is split into group, subtype and level parts, which
                // are looked up in the registry one by one.
                var parts = WorkTypeRegistry.DecodeCode(pi.WorkType);
                var g = parts.Item1;
                var s = parts.Item2;
                var l = parts.Item3;

                CbGroup.SelectedItem = WorkTypeRegistry.GetGroup(g);
                var forGroup = WorkTypeRegistry.ForGroup(g).ToList();
                // The subtype list is narrowed to the decoded group before a subtype is selected,
                // so the selection can be found in the list; the guard stops CbGroup's handler
                // from resetting it to the first entry.
                CbSubType.ItemsSource = forGroup;
                CbSubType.SelectedItem = WorkTypeRegistry.GetSubType(s);
                CbLevel.SelectedItem = WorkTypeRegistry.GetLevel(l);

                CbProvince.SelectedItem = ProvinceRegistry.GetByCode(pi.ProvinceCode);
                CbLaborRegion.SelectedItem = ProvinceRegistry.GetLaborRegion(pi.LaborRegion);
                CbLaborPriceLevel.SelectedItem = LaborPricingCatalog.GetLevelOption(pi.LaborPriceLevel);
                // LoadWardsFor clears CbWard.Text, so the ward text has to be set after it; the
                // ward is set as text so a name missing from the list is still shown.
                LoadWardsFor(pi.ProvinceCode);
                CbWard.Text = pi.WardCode ?? "";
                ChkAutoLocalPrice.IsChecked = pi.AutoApplyLocalPrice;

                // The fee regulation combos hold regulation objects, so the stored code is matched
                // against each item's Code property; an empty code leaves the combo unselected.
                CbConsultingReg.SelectedItem = FindRegByCode(CbConsultingReg.ItemsSource, pi.ConsultingRegulationCode);
                CbProjectMgmtReg.SelectedItem = FindRegByCode(CbProjectMgmtReg.ItemsSource, pi.ProjectMgmtRegulationCode);
                CbOtherCostReg.SelectedItem = FindRegByCode(CbOtherCostReg.ItemsSource, pi.OtherCostRegulationCode);
                // Machine-shift items are strings, so the stored code is assigned directly; a code
                // that is not in the list leaves the combo unselected.
                CbMachineShiftReg.SelectedItem = pi.MachineShiftRegulationCode;
            }
            finally
            {
                // Reset in finally so that an exception while filling cannot leave every handler
                // muted.
                _syncingFromEntity = false;
                ClearDirty();
            }
        }

        /// <summary>
        /// Finds by reflection the first item whose public string property "Code" equals code with
        /// ordinal comparison, so it works across the three regulation types; returns null for a
        /// null source, a null or empty code, or no match.
        /// </summary>
        private static object? FindRegByCode(System.Collections.IEnumerable? source, string? code)
        {
            if (source == null || string.IsNullOrEmpty(code)) return null;
            foreach (var item in source)
            {
                // An item with no Code property, or a non-string value, is skipped instead of
                // throwing.
                var prop = item?.GetType().GetProperty("Code");
                var value = prop?.GetValue(item) as string;
                if (value != null && value == code) return item;
            }
            return null;
        }

        /// <summary>
        /// Disables and empties the form when no row is selected; the same guard and finally
        /// pattern as FillDetailFrom keeps the reset from marking the form dirty.
        /// </summary>
        private void ClearDetail()
        {
            _syncingFromEntity = true;
            try
            {
                FormPanel.IsEnabled = false;
                TxtDetailName.Text = "-";
                TxtDetailMeta.Text = "Chọn 1 dự án trong danh sách";
                CbGroup.SelectedItem = null;
                CbSubType.ItemsSource = null;
                CbLevel.SelectedItem = null;
                CbProvince.SelectedItem = null;
                CbLaborRegion.SelectedItem = null;
                CbWard.ItemsSource = null;
                CbWard.Text = "";
                // The auto local price box resets to checked, not unchecked.
                ChkAutoLocalPrice.IsChecked = true;
                CbConsultingReg.SelectedItem = null;
                CbProjectMgmtReg.SelectedItem = null;
                CbOtherCostReg.SelectedItem = null;
                CbMachineShiftReg.SelectedItem = null;
            }
            finally
            {
                _syncingFromEntity = false;
                ClearDirty();
            }
        }

        #endregion

        #region Combo change handlers

        /// <summary>
        /// A user-picked group reloads the subtype list and preselects its first entry, or none
        /// when the group has no subtypes.
        /// </summary>
        private void CbGroup_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_syncingFromEntity) return;
            if (CbGroup.SelectedItem is WorkGroup wg)
            {
                var subs = WorkTypeRegistry.ForGroup(wg.Code).ToList();
                CbSubType.ItemsSource = subs;
                // Example: a group with four subtypes selects index 0; an empty group gets -1, so
                // ApplyChangesTo encodes a null subtype.
                CbSubType.SelectedIndex = subs.Count > 0 ? 0 : -1;
            }
            else
            {
                // Clearing the group also drops the subtype list, leaving no subtype to encode.
                CbSubType.ItemsSource = null;
            }
            MarkDirty();
        }

        /// <summary>
        /// Choosing a province also sets the province's default labour region when the registry
        /// knows it, and reloads wards and the price hint for that province.
        /// </summary>
        private void CbProvince_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_syncingFromEntity) return;
            if (CbProvince.SelectedItem is Province prov)
            {
                var labor = ProvinceRegistry.GetLaborRegion(prov.DefaultLaborRegion);
                // A labour region the registry cannot resolve keeps the current selection instead
                // of clearing it.
                if (labor != null) CbLaborRegion.SelectedItem = labor;
                LoadWardsFor(prov.Code);
            }
            // Any province change, including one to no province, counts as an edit.
            MarkDirty();
        }

        /// <summary>
        /// Load danh sách Phường/Xã theo tỉnh vào dropdown (cho phép gõ tự do), đồng thời cập nhật
        /// dòng nhắc tải giá khi máy chủ có gói giá của tỉnh này mà máy đang dùng chưa có.
        /// </summary>
        private void LoadWardsFor(string? provinceCode)
        {
            // The hint is updated before the ward lookup, so it still appears when wards cannot be
            // loaded for the province.
            UpdatePriceHint(provinceCode);

            // The old ward list and text are dropped first, so an empty province code or a missing
            // master DB leaves the ward box blank rather than showing another province's wards.
            CbWard.ItemsSource = null;
            CbWard.Text = "";
            if (string.IsNullOrEmpty(provinceCode)) return;

            var masterDb = App.SharedMasterDb;
            if (masterDb == null) return;

            try
            {
                var priceSvc = new PriceCatalogService(masterDb);
                // Ward names come from the price catalogue in the master DB for this province.
                CbWard.ItemsSource = priceSvc.GetWards(provinceCode);
            }
            catch { /* không có giá của tỉnh này cũng không sao — hint vẫn báo được */ }
        }

        /// <summary>
        /// Shows a clickable hint when the server offers price packages for the province that this
        /// machine lacks or has only in an older form; otherwise the hint stays hidden.
        /// </summary>
        private void UpdatePriceHint(string? provinceCode)
        {
            TxtPriceHint.Visibility = Visibility.Collapsed;
            // Tag carries the province code to TxtPriceHint_Click; clearing it together with
            // hiding the hint means a stale click cannot target an earlier province.
            TxtPriceHint.Tag = null;
            // Nothing is checked when price updates are unavailable or no province is given.
            if (string.IsNullOrWhiteSpace(provinceCode) || !PriceUpdateService.CanUsePriceUpdates) return;

            try
            {
                var serverNow = PriceUpdateService.PackagesFor(provinceCode);
                // Without server packages for the province there is nothing to offer.
                if (serverNow.Count == 0) return;

                // Server packages are compared with the packages installed locally; if nothing is
                // missing or outdated the hint stays hidden.
                var missing = PriceUpdateService.MissingOrOutdatedFor(provinceCode, PriceUpdateService.GetInstalledPackages());
                if (missing.Count == 0) return;

                var prov = ProvinceRegistry.GetByCode(provinceCode);
                // Falls back to the raw code when the registry has no province for it.
                var name = prov?.Name ?? provinceCode;

                // The text names the server's range and the count of missing entries; the wording
                // treats each missing entry as a month.
                TxtPriceHint.Text = $"Máy chủ có giá {name} {PriceUpdateService.DescribeRange(serverNow)}, "
                    + $"máy này chưa có {missing.Count} tháng. Bấm để tải.";
                TxtPriceHint.Tag = provinceCode;
                TxtPriceHint.Visibility = Visibility.Visible;
            }
            catch { /* không kiểm tra được (mạng, URL cũ) — thôi, không chặn việc chọn tỉnh */ }
        }

        /// <summary>
        /// Mở dialog quản lý gói giá cho tỉnh trong dòng nhắc; đóng dialog xong thì nạp lại
        /// danh sách Phường/Xã.
        /// </summary>
        private void TxtPriceHint_Click(object sender, MouseButtonEventArgs e)
        {
            // The Tag check stops clicks when no hint has been prepared.
            if (TxtPriceHint.Tag is not string provinceCode) return;

            var ctxInst = EstimateContext.Instance;
            // The package manager needs an initialised context with both the master DB and the
            // price service.
            if (!ctxInst.IsInitialized || ctxInst.MasterDb == null || ctxInst.PriceService == null)
            {
                BTMessage.Message("EstimateContext chưa sẵn sàng.", MessageInfo.Warning);
                return;
            }

            var dialog = new PricePackageManagerDialog(ctxInst.MasterDb, ctxInst.PriceService, provinceCode)
            {
                Owner = this
            };
            dialog.ShowDialog();

            // After the dialog closes, wards are reloaded in case packages were installed, whether
            // or not anything changed.
            RefreshWardsAfterImport();
        }

        /// <summary>
        /// Shared handler for the combos that need no cascade; during programmatic filling it does
        /// nothing.
        /// </summary>
        private void CbAny_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_syncingFromEntity) return;
            MarkDirty();
        }

        private void ChkAutoLocal_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingFromEntity) return;
            MarkDirty();
        }

        /// <summary>
        /// Turns on Apply and Revert and shows the unsaved marker; it is only reached from user
        /// edits because every caller checks the sync guard first.
        /// </summary>
        private void MarkDirty()
        {
            _isDirty = true;
            BtnApply.IsEnabled = true;
            BtnRevert.IsEnabled = true;
            TxtDirty.Text = "● Có thay đổi chưa lưu";
        }

        /// <summary>
        /// Counterpart of MarkDirty; it runs after a fill, clear, apply or discard.
        /// </summary>
        private void ClearDirty()
        {
            _isDirty = false;
            BtnApply.IsEnabled = false;
            BtnRevert.IsEnabled = false;
            TxtDirty.Text = "";
        }

        #endregion

        #region Labor pricing catalog

        /// <summary>Xem trước đơn giá nhân công nền cho vùng + cấp đang chọn trên form.</summary>
        private void BtnViewLaborRates_Click(object sender, RoutedEventArgs e)
        {
            // The catalogue singleton may be null when the base labour price table was not loaded.
            var catalog = LaborPricingCatalog.Instance;
            if (catalog == null)
            {
                BTMessage.Show("Chưa nạp bảng đơn giá nhân công nền (TT13 PL IV).",
                    "Bảng giá NC", MessageButtons.OK, MessageInfo.Information);
                return;
            }

            // With nothing selected the preview falls back to region "II".
            var regionCode = (CbLaborRegion.SelectedItem as LaborRegion)?.Code ?? "II";
            // The chosen price level falls back to LaborPriceLevel.Avg when no level option is
            // selected.
            var violation = (CbLaborPriceLevel.SelectedItem as LaborPricingCatalog.LevelOption)?.Level
                            ?? LaborPriceLevel.Avg;

            var preview = catalog.BuildPreviewText(regionCode, violation);
            BTMessage.Show(preview,
                $"Đơn giá NC nền - Vùng {regionCode}",
                MessageButtons.OK, MessageInfo.Information);
        }

        #endregion

        #region Save / Cancel

        /// <summary>
        /// Applies the form to the selected row; with no selection nothing happens.
        /// </summary>
        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            var pi = DgProjects.SelectedItem as ProjectInfo;
            if (pi == null) return;
            ApplyChangesTo(pi);
        }

        /// <summary>
        /// Reads every form control into new values, writes them to the project entity and saves,
        /// then copies the same values into the ProjectInfo row and redraws it.
        /// </summary>
        private void ApplyChangesTo(ProjectInfo pi)
        {
            var sub = CbSubType.SelectedItem as WorkSubType;
            var lvl = CbLevel.SelectedItem as WorkLevel;
            // Work type is rebuilt from subtype and level only; a null result is stored as an
            // empty string.
            var newWorkType = WorkTypeRegistry.EncodeCode(sub?.Code, lvl?.Code) ?? "";

            // Province keeps the stored value unless a province is picked or text is typed, and
            // typed text is trimmed.
            var newProvince = pi.ProvinceCode;
            if (CbProvince.SelectedItem is Province prov) newProvince = prov.Code;
            else if (!string.IsNullOrWhiteSpace(CbProvince.Text)) newProvince = CbProvince.Text.Trim();

            // Labour region and price level also keep their stored values when no option is
            // selected.
            var newRegion = pi.LaborRegion;
            if (CbLaborRegion.SelectedItem is LaborRegion lr) newRegion = lr.Code;

            var newLevel = pi.LaborPriceLevel;
            if (CbLaborPriceLevel.SelectedItem is LaborPricingCatalog.LevelOption lo)
                newLevel = lo.Level;

            // A picked ward wins over typed text; with neither, the ward becomes null rather than
            // empty.
            string? newWard = null;
            if (CbWard.SelectedItem is string wardPicked && !string.IsNullOrWhiteSpace(wardPicked))
                newWard = wardPicked.Trim();
            else if (!string.IsNullOrWhiteSpace(CbWard.Text))
                newWard = CbWard.Text.Trim();

            var newAutoLocal = ChkAutoLocalPrice.IsChecked == true;

            // Regulation codes are stored as empty strings when nothing is selected, unlike the
            // ward, which becomes null.
            var newConsultingReg = (CbConsultingReg.SelectedItem as ConsultingRegulation)?.Code ?? "";
            var newPmReg = (CbProjectMgmtReg.SelectedItem as ProjectMgmtRegulation)?.Code ?? "";
            var newOtherReg = (CbOtherCostReg.SelectedItem as OtherCostRegulation)?.Code ?? "";
            var newMcReg = (CbMachineShiftReg.SelectedItem as string) ?? "";

            try
            {
                // The entity is loaded again by Id; a deleted project shows an error and leaves
                // the form dirty.
                var entity = _ctx.Projects.FirstOrDefault(x => x.Id == pi.Id);
                if (entity == null)
                {
                    BTMessage.Show("Không tìm thấy dự án trong DB.", "Lỗi", MessageButtons.OK, MessageInfo.Error);
                    return;
                }

                entity.WorkType = newWorkType;
                entity.ProvinceCode = newProvince;
                entity.WardCode = newWard;
                entity.AutoApplyLocalPrice = newAutoLocal;
                entity.LaborRegion = newRegion;
                entity.LaborPriceLevel = newLevel;
                entity.ConsultingRegulationCode = newConsultingReg;
                entity.ProjectMgmtRegulationCode = newPmReg;
                entity.OtherCostRegulationCode = newOtherReg;
                entity.MachineShiftRegulationCode = newMcReg;
                entity.UpdatedAt = DateTime.Now;
                // The database is saved before the row is touched, so if SaveChanges throws the
                // grid keeps its old values and the catch reports the error.
                _ctx.SaveChanges();

                pi.WorkType = newWorkType;
                pi.ProvinceCode = newProvince;
                pi.WardCode = newWard;
                pi.AutoApplyLocalPrice = newAutoLocal;
                pi.LaborRegion = newRegion;
                pi.LaborPriceLevel = newLevel;
                pi.ConsultingRegulationCode = newConsultingReg;
                pi.ProjectMgmtRegulationCode = newPmReg;
                pi.OtherCostRegulationCode = newOtherReg;
                pi.MachineShiftRegulationCode = newMcReg;
                // The row takes the entity's timestamp so the grid shows the saved time.
                pi.UpdatedAt = entity.UpdatedAt;

                // Cleared before the row is removed and reinserted, because removing the selected
                // row raises SelectionChanged, which would otherwise ask about unsaved changes.
                ClearDirty();
                var idx = Projects.IndexOf(pi);
                if (idx >= 0)
                {
                    // Removing and reinserting at the same index makes the grid redraw the row
                    // from the edited object; reselecting it then refills the form from the saved
                    // values.
                    Projects.RemoveAt(idx);
                    Projects.Insert(idx, pi);
                    DgProjects.SelectedItem = pi;
                }

                ClearDirty();
            }
            catch (Exception ex)
            {
                BTMessage.ShowError("Lỗi lưu: " + ex.Message, ex, "Lỗi");
            }
        }

        /// <summary>
        /// Discards form edits by refilling the form from the selected row's last saved values.
        /// </summary>
        private void BtnRevert_Click(object sender, RoutedEventArgs e)
        {
            var pi = DgProjects.SelectedItem as ProjectInfo;
            if (pi != null) FillDetailFrom(pi);
        }

        #endregion

        #region Actions

        /// <summary>
        /// Requests a new project through NewProjectDialog; the dialog itself creates nothing, it
        /// closes and leaves creation to the caller.
        /// </summary>
        private void BtnNew_Click(object sender, RoutedEventArgs e)
        {
            // 0.6.0: mỗi dự án = 1 bản tính duy nhất → KHÔNG tạo dự án mới khi đã có dự toán.
            if (Projects.Count > 0)
            {
                BTMessage.Show(
                    "Mỗi dự án chỉ có 1 dự toán.\n\nDự án này đã có dự toán \"" + Projects[0].Name
                    + "\". Muốn lập lại từ đầu thì xoá dự toán hiện tại (nút Xoá) rồi Tạo mới. "
                    + "Muốn so sánh phương án giá thì dùng phiên bản (version) trong dự toán.",
                    "Không tạo thêm dự toán", MessageButtons.OK, MessageInfo.Information);
                return;
            }

            // 1 popup duy nhất nhập tên + cấu hình mặc định; cấu hình sửa lại được trên form chi tiết.
            var dialog = new NewProjectDialog("Dự toán mới") { Owner = this };
            // A cancelled dialog or a null Spec leaves this window open and unchanged.
            if (dialog.ShowDialog() != true || dialog.Spec == null) return;
            var spec = dialog.Spec;

            // Cảnh báo nếu có project cùng tên (case-insensitive)
            var dup = Projects.FirstOrDefault(p =>
                string.Equals(p.Name, spec.Name, StringComparison.OrdinalIgnoreCase));
            if (dup != null)
            {
                var confirm = BTMessage.Show(
                    $"Đã có dự án tên '{spec.Name}' trong danh sách.\n\n" +
                    $"Tạo thêm dự án trùng tên có thể gây nhầm lẫn.\n\n" +
                    $"Bạn vẫn muốn tạo?",
                    "Trùng tên dự án",
                    MessageButtons.YesNo,
                    MessageInfo.Question,
                    MessageResult.No);
                if (confirm != MessageResult.Yes) return;
            }

            // These three properties are the result the caller reads after DialogResult true
            // closes the window.
            IsNewProject = true;
            CreatedSpec = spec;
            SelectedProjectId = spec.Name; // Tạm thời.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Opens the selected project: unsaved edits are applied or dropped first, then the window
        /// closes with its Id.
        /// </summary>
        private void BtnOpen_Click(object sender, RoutedEventArgs e)
        {
            var pi = DgProjects.SelectedItem as ProjectInfo;
            if (pi == null) return;

            // Nếu có thay đổi chưa apply → hỏi apply trước khi mở
            if (_isDirty)
            {
                var res = BTMessage.Show(
                    $"Bạn có thay đổi chưa áp dụng cho \"{pi.Name}\".\n\nÁp dụng trước khi mở?",
                    "Thay đổi chưa lưu", MessageButtons.YesNoCancel, MessageInfo.Question);
                // Cancel keeps the dialog open and the edits pending.
                if (res == MessageResult.Cancel) return;
                if (res == MessageResult.Yes) ApplyChangesTo(pi);
                ClearDirty();
            }

            // Reached after Yes or No, or with no pending edits.
            SelectedProjectId = pi.Id;
            IsNewProject = false;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Double-click behaves exactly like the Open button, including the unsaved-changes prompt
        /// and the no-selection check.
        /// </summary>
        private void DgProjects_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            BtnOpen_Click(sender, e);
        }

        /// <summary>
        /// Phím rút gọn khi đang focus DataGrid: Enter = Mở, Delete = Xoá, F2 = Đổi tên.
        /// Bỏ qua khi có modifier.
        /// </summary>
        private void DgProjects_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Runs in the preview phase so these keys reach the handlers before the DataGrid's own
            // key handling; a pressed modifier or no selected row lets the key pass through.
            if (Keyboard.Modifiers != ModifierKeys.None) return;
            if (DgProjects.SelectedItem is not ProjectInfo) return;

            if (e.Key == System.Windows.Input.Key.F2)
            {
                // Marking the key handled stops the grid from also processing it, for example
                // moving the selection on Enter.
                e.Handled = true;
                BtnRename_Click(sender, e);
                return;
            }
            if (e.Key == System.Windows.Input.Key.Delete)
            {
                e.Handled = true;
                BtnDelete_Click(sender, e);
                return;
            }
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                e.Handled = true;
                BtnOpen_Click(sender, e);
                return;
            }
        }

        /// <summary>
        /// Renames the selected project in the database right away, independent of the form's
        /// Apply.
        /// </summary>
        private void BtnRename_Click(object sender, RoutedEventArgs e)
        {
            if (DgProjects.SelectedItem is not ProjectInfo pi) return;

            var dialog = new RenameDialog("Đổi tên dự án", pi.Name) { Owner = this };
            // A cancelled rename dialog changes nothing.
            if (dialog.ShowDialog() != true) return;

            // Persist vào DB & refresh grid ngay (không phải đợi tới khi Áp dụng cấu hình)
            try
            {
                var entity = _ctx.Projects.FirstOrDefault(p => p.Id == pi.Id);
                if (entity != null)
                {
                    entity.Name = dialog.NewName;
                    entity.UpdatedAt = DateTime.Now;
                    _ctx.SaveChanges();
                }
                // The grid is reloaded even if the entity was not found; the reload selects the
                // first row again and clears the dirty state through FillDetailFrom.
                LoadProjects();
            }
            catch (Exception ex)
            {
                BTMessage.ShowError("Lỗi đổi tên: " + ex.Message, ex, "Lỗi");
            }
        }

        /// <summary>
        /// Deletes the selected project through the repository after a confirmation that defaults
        /// to No and shows the version and item counts.
        /// </summary>
        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            var pi = DgProjects.SelectedItem as ProjectInfo;
            if (pi == null) return;

            var res = BTMessage.Show(
                $"Xóa dự án \"{pi.Name}\"?\n\n" +
                $"Sẽ xóa {pi.VersionCount} version + {pi.ItemCount} dòng dự toán.\n" +
                $"Hành động này KHÔNG THỂ hoàn tác!",
                "Xác nhận xóa", MessageButtons.YesNo, MessageInfo.Warning, MessageResult.No);
            if (res != MessageResult.Yes) return;

            try
            {
                // After the reload the grid is empty, so the form is cleared and Choose is
                // disabled.
                _repository.DeleteProject(pi.Id);
                LoadProjects();
            }
            catch (Exception ex)
            {
                BTMessage.ShowError("Lỗi xóa: " + ex.Message, ex, "Lỗi");
            }
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            LoadProjects();
        }

        /// <summary>
        /// Shows the activation dialog and then reapplies the role layout and status text, since
        /// activation can change the role, tier or expiry.
        /// </summary>
        private void BtnLicense_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new GalvoFen.License.ActivationDialog { Owner = this };
            dlg.ShowDialog();
            // Sau khi user close dialog (dù có activate hay không), refresh visibility theo state mới
            ApplyRoleVisibility();
        }

        private void BtnImportPrices_Click(object sender, RoutedEventArgs e)
        {
            var ctxInst = EstimateContext.Instance;
            // Importing needs the context to be initialised and both the price and alias map
            // services to be present.
            if (!ctxInst.IsInitialized || ctxInst.PriceService == null || ctxInst.AliasMapService == null)
            {
                BTMessage.Message("EstimateContext chưa sẵn sàng.", MessageInfo.Warning);
                return;
            }

            var dialog = new ExcelPriceImportDialog(ctxInst.PriceService,
                                                     ctxInst.ResourceMasterService,
                                                     ctxInst.AliasMapService)
            {
                Owner = this
            };
            // Closing is modal; the follow-up below depends only on the dialog's Imported flag.
            dialog.ShowDialog();
            // Wards and the V-code warning follow whenever the dialog really imported data, however
            // it was closed (its Close button or the window's X).
            if (dialog.Imported)
            {
                // Làm mới dropdown Phường/Xã của tỉnh đang chọn trên form chi tiết — dialog vừa nạp
                // dữ liệu mới vào DB (danh sách phường của tỉnh có thể đã đổi, hoặc vừa có tỉnh mới).
                RefreshWardsAfterImport();

                // Unknown V-codes are reported after the ward refresh, as a warning that does not
                // undo the import.
                if (dialog.UnknownVCodeCount > 0)
                {
                    BTMessage.Message(
                        $"Import xong nhưng còn {dialog.UnknownVCodeCount} Mã V lạ (chưa có trong danh mục chuẩn).\n" +
                        $"Hãy soát lại các mã này trong file Excel nguồn (hoặc nhờ AI rà lại) rồi nhập lại.",
                        MessageInfo.Warning);
                }
            }
        }

        /// <summary>
        /// Nạp lại danh sách Phường/Xã theo Tỉnh đang chọn trên form — dùng sau khi import
        /// bảng giá (dialog nạp giá có thể vừa thêm phường mới vào DB), giữ nguyên Phường/Xã
        /// vừa chọn nếu vẫn còn trong danh sách mới.
        /// </summary>
        private void RefreshWardsAfterImport()
        {
            // The province comes from the selected item, or else from trimmed typed text; with
            // neither there is nothing to reload.
            var provinceCode = (CbProvince.SelectedItem as Province)?.Code;
            if (string.IsNullOrWhiteSpace(provinceCode) && !string.IsNullOrWhiteSpace(CbProvince.Text))
                provinceCode = CbProvince.Text.Trim();
            if (string.IsNullOrEmpty(provinceCode)) return;

            // The current ward, picked or typed, is captured before LoadWardsFor clears it, and
            // written back as text afterwards.
            var currentWard = CbWard.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(currentWard))
                currentWard = string.IsNullOrWhiteSpace(CbWard.Text) ? null : CbWard.Text.Trim();

            // LoadWardsFor also refreshes the price hint for the province.
            LoadWardsFor(provinceCode);

            // The ward text is restored even when the new list no longer contains it, because the
            // combo accepts free text.
            if (!string.IsNullOrEmpty(currentWard))
                CbWard.Text = currentWard;
        }

        private void BtnPriceCatalog_Click(object sender, RoutedEventArgs e)
        {
            var ctxInst = EstimateContext.Instance;
            if (!ctxInst.IsInitialized || ctxInst.PriceService == null)
            {
                BTMessage.Message("EstimateContext chưa sẵn sàng.", MessageInfo.Warning);
                return;
            }
            // An empty price table stops the viewer from opening and sends the user to the import
            // button.
            if (ctxInst.PriceService.TotalRecords == 0)
            {
                BTMessage.Message("Chưa có bảng giá nào trong DB. Hãy bấm \"Import đơn giá\" trước.", MessageInfo.Warning);
                return;
            }

            var dialog = new PriceCatalogViewerDialog(ctxInst.PriceService)
            {
                Owner = this
            };
            dialog.ShowDialog();
        }

        private void BtnCatalog_Click(object sender, RoutedEventArgs e)
        {
            // Falls back to a new resource service over the shared master DB when the context has
            // none; if neither exists a warning is shown.
            var rm = EstimateContext.Instance.ResourceMasterService
                ?? (App.SharedMasterDb != null ? new ResourceMasterService(App.SharedMasterDb) : null);
            if (rm == null)
            {
                BTMessage.Message("ResourceMasterService chưa sẵn sàng.", MessageInfo.Warning);
                return;
            }
            // The false argument is passed through to ResourceBrowserDialog as given.
            var dialog = new ResourceBrowserDialog(rm, false) { Owner = this };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Imports a norm file into the context's norm library, shows a summary and pushes the
        /// updated library to the norm-code combo behaviour.
        /// </summary>
        private void BtnImportNorms_Click(object sender, RoutedEventArgs e)
        {
            var ctxInst = EstimateContext.Instance;
            if (ctxInst.NormLibrary == null)
            {
                BTMessage.Message("NormLibrary chưa sẵn sàng.", MessageInfo.Error);
                return;
            }

            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Excel files (*.xlsx;*.xls)|*.xlsx;*.xls|JSON files (*.json)|*.json|All files (*.*)|*.*",
                Title = "Chọn file định mức TT12 (Excel hoặc JSON)"
            };
            // A cancelled file picker does nothing.
            if (dlg.ShowDialog() != true) return;

            try
            {
                // The wait cursor is restored in finally, so it is reset whether the import
                // succeeds or throws.
                Cursor = Cursors.Wait;
                var importSvc = new NormImportService(ctxInst.NormLibrary);

                NormImportService.ImportResult result;

                // The extension is compared in lower case, so ".JSON" also takes the JSON path;
                // every other extension is read as Excel with the default TT12 profile.
                if (System.IO.Path.GetExtension(dlg.FileName).ToLowerInvariant() == ".json")
                {
                    result = importSvc.ImportFromJson(dlg.FileName);
                }
                else
                {
                    var profile = NormImportProfile.TT12Default(); // fallback generic Excel
                    result = importSvc.ImportFromExcel(dlg.FileName, profile);
                }

                // The parsed norms are committed in one call after parsing finishes, so a parse
                // exception commits nothing.
                importSvc.CommitImport(result.Norms);

                var msg = $"✓ Đã import thành công!\n\n" +
                         $"📁 File: {result.FileName}\n" +
                         $"📊 Đã đọc: {result.TotalRowsRead} dòng\n" +
                         $"✅ Định mức: {result.TotalNorms} mã hiệu\n" +
                         $"🔧 Hao phí: {result.TotalResources} dòng VL/NC/MTC\n" +
                         $"\n💾 Library hiện có: {ctxInst.NormLibrary.MasterCount} định mức\n";

                // At most five warnings are listed; for example 8 warnings list 5 and add "... và
                // 3".
                if (result.Warnings.Any())
                {
                    msg += $"\n⚠ Cảnh báo ({result.Warnings.Count}):\n";
                    foreach (var warn in result.Warnings.Take(5))
                        msg += $"  • {warn}\n";
                    if (result.Warnings.Count > 5)
                        msg += $"  • ... và {result.Warnings.Count - 5} cảnh báo khác\n";
                }

                BTMessage.Message(msg, MessageInfo.Information);

                // Cập nhật NormLibrary mới cho các ô chọn mã định mức.
                NormCodeComboBoxBehavior.InjectNormLibrary(ctxInst.NormLibrary);
            }
            catch (Exception ex)
            {
                BTMessage.ShowError($"Lỗi import định mức:\n\n{ex.Message}", ex, null);
            }
            finally
            {
                Cursor = Cursors.Arrow;
            }
        }

        #endregion

        #region 4️⃣.B Reset Master DB (wipe + re-seed)

        /// <summary>
        /// Wipe file GalvoFen.db + re-seed từ Resources/Seeds/*. ⚠ MẤT các ô user đã nhập TAY qua
        /// dialog ma trận (Excel seed vẫn còn — không bị xóa). Yêu cầu user xác nhận trước khi chạy.
        /// </summary>
        private void BtnResetMasterDb_Click(object sender, RoutedEventArgs e)
        {
            // Xác nhận trước — tránh bấm nhầm
            var confirm = BTMessage.Show(
                "🔄 RESET MASTER DB?\n\n" +
                "Hành động này sẽ:\n" +
                "  • Xóa file GalvoFen.db (toàn bộ ma trận hiện tại)\n" +
                "  • Seed lại từ Resources/Seeds/*.xlsx\n\n" +
                "⚠ Mọi ô bạn đã nhập TAY qua dialog ma trận sẽ MẤT.\n" +
                "(Data từ Excel seeds vẫn còn nguyên - chỉ mất phần user override.)\n\n" +
                "Tiếp tục?",
                "Reset Master DB",
                MessageButtons.YesNo, MessageInfo.Warning, MessageResult.No);
            // Anything other than Yes leaves the master DB untouched.
            if (confirm != MessageResult.Yes) return;

            List<string> wipedTables;
            SeedImportReport report;
            try
            {
                // Returns the names of the wiped tables for the final report; a failure stops here
                // and shows the DB path so the file can be removed by hand.
                wipedTables = App.ResetMasterDb();
            }
            catch (Exception ex)
            {
                BTMessage.ShowError(
                    ex.Message + $"\n\nThử đóng app rồi xóa tay tại:\n{App.MasterDbPath}",
                    ex, "Reset Master DB");
                return;
            }

            // Master DB vừa recreate → seed lại từ Resources/Seeds.
            try
            {
                // Seeds from the default seeds directory into the newly created master DB; if this
                // fails the method stops and the report dialog is not shown.
                var importer = new RegulationSeedImporter(App.SharedMasterDb!);
                report = importer.ImportAllFromDirectory();
            }
            catch (Exception ex)
            {
                BTMessage.ShowError(
                    "Lỗi seed lại DB: " + ex.Message +
                    "\n\nDB hiện đang ở trạng thái RỖNG - restart app để tự seed lại.",
                    ex, "Reset Master DB");
                return;
            }

            // Phục hồi định mức công ty đã lưu lên master DB vừa tạo lại.
            try
            {
                // Company norms are restored after seeding; a failure here is ignored and does not
                // stop the rest of the reset.
                new CompanyNormStore().RestoreIntoDb(App.SharedMasterDb!);
            }
            catch { /* không cản việc reset seeds */ }

            // Re-load fee engines từ DB vừa seed.
            try
            {
                var est = EstimateService.Instance;
                var masterDb = App.SharedMasterDb!;
                var consultingSvc = new ConsultingFeeService(masterDb);
                var pmSvc = new ProjectMgmtFeeService(masterDb);
                var otherSvc = new OtherCostFeeService(masterDb);
                // Each fee service reloads its regulations into the shared EstimateService engine
                // from the new DB; if one throws, the catch skips the ones after it.
                consultingSvc.LoadIntoEngine(est);
                pmSvc.LoadIntoEngine(est);
                otherSvc.LoadIntoEngine(est);
                new ConstructionCostFeeService(masterDb).LoadIntoEngine(est);
                // Labour, machine shift and mix catalogues move to the new master DB too.
                EstimateContext.PublishEngineCatalogs(masterDb);
            }
            catch { /* fall back to EstimateService defaults */ }

            // The price, resource, alias and norm services of EstimateContext still stand on the
            // replaced master DB and hold its caches: reopen the context on its project, as a save
            // does, and keep this dialog on the project database it reopens.
            try
            {
                var estimateCtx = EstimateContext.Instance;
                // Reopened only when a project is loaded; the dialog then switches _ctx and
                // _repository to the reopened database so later grid operations do not use the
                // disposed context.
                if (estimateCtx.ProjectContext is { } project)
                {
                    // Dispose must come before Initialize, because the reopened context replaces
                    // the services that held caches of the old master DB.
                    estimateCtx.Dispose();
                    estimateCtx.Initialize(project);
                    _ctx = estimateCtx.Db;
                    _repository = new EstimateRepository(_ctx);
                }
            }
            catch (Exception ex) { App.WriteErrorLog("ProjectManagerDialog.ResetMasterDb/EstimateContext", ex); }

            // Trình bày report chi tiết kiểu "Finish install"
            var dlg = new SeedImportResultDialog(report, wipedTables) { Owner = this };
            dlg.ShowDialog();
        }

        #endregion

        #region Import thông tư mới (live, không cần restart)

        /// <summary>
        /// Import 1 file thông tư mới (.xlsx theo convention {RegCode}_{Consulting|ProjectMgmt|OtherCost|Construction}.xlsx):
        /// - Copy file vào Resources/Seeds (để lần restart sau cũng có)
        /// - Import ngay vào DB (xóa layer cũ của thông tư đó, insert mới)
        /// - Reload engine in-memory → dùng được ngay, không cần restart EXE
        /// Còn thông tư khác GIỮ NGUYÊN — control thông qua dropdown "Thông tư áp dụng" trên form.
        /// </summary>
        private void BtnImportRegulation_Click(object sender, RoutedEventArgs e)
        {
            // Imports one regulation seed file: it is copied into the seeds folder, imported into
            // the master DB and reloaded into the matching engine; machine-shift spec files are
            // sent to their own importer.
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Chọn file thông tư mới (Excel seed)",
                Filter = "Seed files|*.xlsx;*.json|Excel seed files|*.xlsx|JSON seed files|*.json|All files|*.*",
                CheckFileExists = true
            };
            if (dlg.ShowDialog(this) != true) return;

            var srcPath = dlg.FileName;
            var fileName = System.IO.Path.GetFileName(srcPath);
            // The file name without its extension selects the import path and supplies the
            // regulation code and kind.
            var stem = System.IO.Path.GetFileNameWithoutExtension(srcPath);

            // File định mức ca máy ({RegCode}_MachineShiftSpec) không theo convention
            // {RegCode}_{SeedKind} → xử lý riêng.
            if (stem.EndsWith("_MachineShiftSpec", StringComparison.OrdinalIgnoreCase))
            {
                ImportMachineShiftSpecFile(srcPath);
                return;
            }

            // Parse tên file: {RegCode}_{Kind} (hỗ trợ cả 4 kind: Consulting, ProjectMgmt, OtherCost, Construction)
            var parsed = Services.Seeds.RegulationSeedManifest.TryParseFileName(stem);
            // A name that cannot be parsed stops the import with an example of the expected
            // pattern; nothing is copied.
            if (parsed == null)
            {
                BTMessage.Show(
                    $"Tên file '{fileName}' không đúng convention.\n\n" +
                    $"Định dạng cần: {{RegCode}}_{{Loại}}.xlsx\n" +
                    $"Loại hợp lệ: Consulting · ProjectMgmt · OtherCost · Construction\n" +
                    $"Ví dụ:\n" +
                    $"  • TT09-2024_Consulting.xlsx\n" +
                    $"  • TT12-2021_ProjectMgmt.xlsx\n" +
                    $"  • ND10-2021_OtherCost.xlsx\n" +
                    $"  • TT60-2025_Construction.xlsx\n\n" +
                    $"Đổi tên file rồi thử lại.",
                    "Import thông tư mới", MessageButtons.OK, MessageInfo.Warning);
                return;
            }
            var (regCode, kind) = parsed.Value;

            // Kiểm tra file đích (Resources/Seeds) đã tồn tại chưa → confirm overwrite
            var seedsDir = Services.Seeds.RegulationSeedManifest.DefaultSeedsDirectory;
            var destPath = System.IO.Path.Combine(seedsDir, fileName);
            // True only when a seed with this name exists and is a different file. Picking a file
            // directly from the seeds folder gives false, because the full paths match when
            // compared ignoring case.
            var alreadyExists = System.IO.File.Exists(destPath) && !string.Equals(
                System.IO.Path.GetFullPath(destPath), System.IO.Path.GetFullPath(srcPath),
                StringComparison.OrdinalIgnoreCase);

            // The default result is None, and the icon becomes a warning when an overwrite is
            // announced.
            var confirm = BTMessage.Show(
                $"📥 IMPORT THÔNG TƯ MỚI?\n\n" +
                $"File:          {fileName}\n" +
                $"Mã thông tư:   {regCode}\n" +
                $"Loại:          {kind}\n\n" +
                $"Hành động:\n" +
                $"  • Copy file vào {seedsDir}\n" +
                (alreadyExists ? $"    ⚠ File đã tồn tại - sẽ GHI ĐÈ.\n" : "") +
                $"  • Import data vào DB (upsert theo {regCode})\n" +
                $"  • Reload engine\n\n" +
                $"⚠ KHÔNG xóa data hiện tại - chỉ thêm/cập nhật layer '{regCode}'.\n\n" +
                $"Tiếp tục?",
                "Import thông tư mới",
                MessageButtons.YesNo, alreadyExists ? MessageInfo.Warning : MessageInfo.Question,
                MessageResult.None);
            if (confirm != MessageResult.Yes) return;

            // Bước 1: Copy file vào Resources/Seeds
            try
            {
                // The seeds folder is created when missing; the copy is skipped only when the
                // source is itself the destination seed file.
                System.IO.Directory.CreateDirectory(seedsDir);
                // The copy overwrites an existing seed of the same name; the confirmation
                // above warned about that. It is skipped when the source already is the seed file.
                if (alreadyExists || !System.IO.File.Exists(destPath))
                    System.IO.File.Copy(srcPath, destPath, overwrite: true);
            }
            catch (Exception copyEx)
            {
                BTMessage.ShowError(
                    $"Không copy được file:\n{copyEx.Message}\n\n" +
                    $"Có thể: file đang bị Excel mở, hoặc folder không có quyền ghi.\n" +
                    $"Folder đích: {seedsDir}",
                    copyEx, "Import thông tư mới");
                return;
            }

            // Bước 2: Import vào DB (1 file)
            Services.Seeds.SeedFileReport rpt;
            try
            {
                // The importer gets the copied file in the seeds folder, not the original source
                // path, and the code and kind parsed from its name.
                var seedFile = new Services.Seeds.SeedFile
                {
                    FilePath = destPath,
                    RegulationCodeFromFileName = regCode,
                    Kind = kind
                };
                var importer = new Services.Seeds.RegulationSeedImporter(App.SharedMasterDb!);
                // A thrown import leaves the file copied but not loaded, and the message points to
                // Reset DB.
                rpt = importer.ImportFile(seedFile);
            }
            catch (Exception ex)
            {
                BTMessage.ShowError(
                    $"Lỗi import file:\n{ex.Message}\n\n" +
                    $"File đã được copy vào {seedsDir} nhưng chưa load vào DB.\n" +
                    $"Bạn có thể bấm 'Reset DB' để re-seed toàn bộ.",
                    ex, "Import thông tư mới");
                return;
            }

            // Bước 3: Re-load fee engines từ DB mới import (không restart EXE)
            try
            {
                var est = Services.EstimateService.Instance;
                var masterDb = App.SharedMasterDb!;
                // Only the engine for the imported kind is reloaded; other kinds keep their
                // in-memory data.
                if (kind == Services.Seeds.SeedKind.Consulting)
                {
                    new Services.ConsultingFeeService(masterDb).LoadIntoEngine(est);
                }
                else if (kind == Services.Seeds.SeedKind.ProjectMgmt)
                {
                    new Services.ProjectMgmtFeeService(masterDb).LoadIntoEngine(est);
                }
                else if (kind == Services.Seeds.SeedKind.OtherCost)
                {
                    new Services.OtherCostFeeService(masterDb).LoadIntoEngine(est);
                }
                else if (kind == Services.Seeds.SeedKind.Construction)
                {
                    new Services.ConstructionCostFeeService(masterDb).LoadIntoEngine(est);
                }
            }
            catch { /* nếu reload fail, vẫn nằm trong DB — admin có thể bấm Reset DB load lại */ }

            // Bước 4: Trình bày report ngắn
            var summary = new Services.Seeds.SeedImportReport();
            summary.Files.Add(rpt);
            var dlg2 = new SeedImportResultDialog(summary, new List<string>())
            {
                Owner = this,
                Title = $"Import {regCode} hoàn tất"
            };
            dlg2.ShowDialog();

            // The follow-up note about reopening the project appears only when the file report
            // says it succeeded.
            if (rpt.Success)
            {
                BTMessage.Show(
                    $"✅ Đã import {regCode} - {rpt.CellsImported} ô.\n\n" +
                    $"Để thấy thông tư mới trong dropdown 'Thông tư áp dụng',\n" +
                    $"hãy đóng và mở lại dự án (hoặc restart app).",
                    "Import thông tư mới", MessageButtons.OK, MessageInfo.Information);
            }
        }
        #endregion

        #region Định mức ca máy (spec file riêng, KHÔNG build vào app)

        /// <summary>
        /// Import file định mức ca máy (Excel) vào master.db rồi nạp lại cache để dialog tra cứu
        /// dùng ngay, không cần khởi động lại.
        /// </summary>
        private void ImportMachineShiftSpecFile(string srcPath)
        {
            // Imports a machine-shift spec file: it is copied into the seeds folder, read by the
            // seeder into the master DB through the catalogue, and the catalogue's cache makes it
            // usable at once.
            var fileName = System.IO.Path.GetFileName(srcPath);

            // When no catalogue singleton exists, one is created on the shared master DB and
            // published as the instance, so the seeder and later lookups use the same object.
            var catalog = MachineShiftSpecCatalog.Instance;
            if (catalog == null)
            {
                if (App.SharedMasterDb == null)
                {
                    BTMessage.Show("Master DB chưa sẵn sàng - không thể import định mức ca máy.",
                        "Import định mức ca máy", MessageButtons.OK, MessageInfo.Error);
                    return;
                }
                catalog = new MachineShiftSpecCatalog(App.SharedMasterDb);
                MachineShiftSpecCatalog.Instance = catalog;
            }

            var seedsDir = Services.Seeds.RegulationSeedManifest.DefaultSeedsDirectory;
            var destPath = System.IO.Path.Combine(seedsDir, fileName);
            // Same rule as the regulation import: an overwrite is reported only when a different
            // file already holds the destination name.
            var alreadyExists = System.IO.File.Exists(destPath) && !string.Equals(
                System.IO.Path.GetFullPath(destPath), System.IO.Path.GetFullPath(srcPath),
                StringComparison.OrdinalIgnoreCase);

            var confirm = BTMessage.Show(
                $"🚜 IMPORT FILE ĐỊNH MỨC CA MÁY?\n\n" +
                $"File:  {fileName}\n\n" +
                $"Hành động:\n" +
                $"  • Copy file vào {seedsDir}\n" +
                (alreadyExists ? $"    ⚠ File seed cùng tên đã có - sẽ GHI ĐÈ file seed.\n" : "") +
                $"  • Nạp định mức ca máy vào master.db theo ĐÚNG RegulationCode ghi trong file\n" +
                $"    (thông tư đã có → thay toàn bộ máy của thông tư đó; thông tư khác GIỮ NGUYÊN)\n" +
                $"  • Nạp lại cache: dùng ngay trong dialog \"Định mức ca máy\", không cần khởi động lại\n\n" +
                $"Tiếp tục?",
                "Import định mức ca máy",
                MessageButtons.YesNo, MessageInfo.Question, MessageResult.None);
            if (confirm != MessageResult.Yes) return;

            // Bước 1: Copy vào Resources/Seeds
            try
            {
                System.IO.Directory.CreateDirectory(seedsDir);
                // The copy is skipped when the chosen file already is the seed file.
                if (alreadyExists || !System.IO.File.Exists(destPath))
                    System.IO.File.Copy(srcPath, destPath, overwrite: true);
            }
            catch (Exception copyEx)
            {
                BTMessage.ShowError($"Không copy được file vào Resources/Seeds:\n{copyEx.Message}",
                    copyEx, "Import định mức ca máy");
                return;
            }

            // Bước 2: Import vào DB + nạp lại cache
            Services.Seeds.MachineShiftSpecSeedReport report;
            try
            {
                var importer = new Services.Seeds.MachineShiftSpecSeeder(catalog);
                // The seeder reads the copied file; the regulation code comes from inside the
                // file, not from its name.
                report = importer.ImportFile(destPath);
            }
            catch (Exception ex)
            {
                BTMessage.ShowError($"Import định mức ca máy thất bại:\n{ex.Message}",
                    ex, "Import định mức ca máy");
                return;
            }

            // A report that is not successful keeps the copied file and says it was not loaded
            // into the database.
            if (!report.Success)
            {
                BTMessage.Show(
                    $"✗ Import thất bại:\n\n{report.Error}\n\n" +
                    $"File đã được copy vào {seedsDir} nhưng CHƯA nạp vào DB.",
                    "Import định mức ca máy",
                    MessageButtons.OK, MessageInfo.Error);
                return;
            }

            // The report text and its regulation code tell the user which source to pick in the
            // machine-shift dialog.
            BTMessage.Show(
                $"✓ Import định mức ca máy xong.\n\n{report}\n\n" +
                $"Mở lại dialog \"Định mức ca máy\" → chọn Nguồn = \"{report.RegulationCode}\" " +
                $"ở ComboBox góc trên để xem ngay (không cần khởi động lại app).",
                "Import định mức ca máy", MessageButtons.OK, MessageInfo.Information);
        }

        #endregion

        #region Import cấp phối (live, không cần restart)

        /// <summary>
        /// Import 1 file cấp phối mới (chuẩn {ShortCode}_MixDesigns.xlsx): copy vào
        /// Resources/Seeds rồi upsert vào master.db + nạp lại cache, KHÔNG khởi động lại app.
        /// </summary>
        private void ImportMixDesignFile(string srcPath)
        {
            // Imports a mix-design file: it is copied into the seeds folder, read, upserted into
            // the master DB through MixDesignService, and the mix designs are reloaded into the
            // estimate engine.
            var fileName = Path.GetFileName(srcPath);

            var eCtx = EstimateContext.Instance;
            // The context's master DB and resource service are preferred; the app's shared DB and
            // a new resource service are the fallbacks.
            var masterDb = eCtx?.MasterDb ?? App.SharedMasterDb;
            ResourceMasterService? resMaster = eCtx?.ResourceMasterService;

            if (masterDb == null)
            {
                BTMessage.Show(
                    "Master DB chưa sẵn sàng - không thể import cấp phối.",
                    "Import cấp phối", MessageButtons.OK, MessageInfo.Error);
                return;
            }
            if (resMaster == null)
                resMaster = new ResourceMasterService(masterDb);
            // The resource cache is loaded before the resolver delegates below use it for lookups
            // and creation.
            resMaster.EnsureCacheLoaded();

            var seedsDir = Services.Seeds.RegulationSeedManifest.DefaultSeedsDirectory;
            var destPath = Path.Combine(seedsDir, fileName);
            // An overwrite warning appears only when a different file already has this name in the
            // seeds folder.
            var alreadyExists = File.Exists(destPath) && !string.Equals(
                Path.GetFullPath(destPath), Path.GetFullPath(srcPath),
                StringComparison.OrdinalIgnoreCase);

            var confirm = BTMessage.Show(
                $"🧪 IMPORT FILE CẤP PHỐI?\n\n" +
                $"File:  {fileName}\n\n" +
                $"Hành động:\n" +
                $"  • Copy file vào {seedsDir}\n" +
                (alreadyExists ? $"    ⚠ File seed cùng tên đã có - sẽ GHI ĐÈ file seed.\n" : "") +
                $"  • Upsert cấp phối vào master.db theo ShortCode\n" +
                $"    (mã đã có → cập nhật; mã mới → thêm; KHÔNG xóa gì)\n" +
                $"  • Nạp lại cache cấp phối - dùng ngay, không cần khởi động lại\n\n" +
                $"Tiếp tục?",
                "Import cấp phối",
                MessageButtons.YesNo, MessageInfo.Question, MessageResult.None);
            if (confirm != MessageResult.Yes) return;

            // Bước 1: Copy vào Resources/Seeds
            try
            {
                Directory.CreateDirectory(seedsDir);
                // The copy is skipped when the source already is the destination file.
                if (alreadyExists || !File.Exists(destPath))
                    File.Copy(srcPath, destPath, overwrite: true);
            }
            catch (Exception copyEx)
            {
                BTMessage.ShowError($"Không copy được file vào Resources/Seeds:\n{copyEx.Message}",
                    copyEx, "Import cấp phối");
                return;
            }

            // Bước 2: Import vào DB + nạp lại cache — đọc đúng file vừa copy vào Resources/Seeds.
            Services.Seeds.MixDesignImportResult result;
            try
            {
                var mixDesignSvc = new MixDesignService(masterDb);
                // Vật tư theo mã cũ: tìm hoặc tạo trong danh mục dùng chung.
                Services.Seeds.ResolveResourceDelegate resolve =
                    (legacyCode, name, unit, type, sourceDoc) => resMaster.FindOrCreateForLegacyCode(
                        legacyCode, name, unit, type, sourceDoc, "");
                // Tra (hoặc tạo) theo Mã V.
                Services.Seeds.ResolveByVCodeDelegate resolveByVCode =
                    (vcode, type, sourceDoc) => resMaster.GetOrCreateByVCode(vcode, type, sourceDoc);
                // Đổi tên vật tư theo file Excel rồi lưu lại.
                Services.Seeds.RenameResourceDelegate rename =
                    (rm, newName) => { rm.Name = newName; resMaster.Update(rm); };
                var reader = new Services.Seeds.MixDesignSeedReader();
                // The document is read from the copied seed file, so the seeds folder and the
                // database hold the same content.
                var doc = reader.Read(destPath);
                var importer = new Services.Seeds.MixDesignSeedImporter(mixDesignSvc, resolve,
                    resolveByVCode, rename);
                result = importer.Import(doc);
                // Reloading the engine after the import makes the new mix designs usable without a
                // restart.
                mixDesignSvc.LoadIntoEngine(EstimateService.Instance);
            }
            catch (Exception ex)
            {
                BTMessage.ShowError($"Import cấp phối thất bại:\n{ex.Message}",
                    ex, "Import cấp phối");
                return;
            }

            var warnNote = "";
            if (result.Warnings.Count > 0)
            {
                // At most eight warnings are listed; for example 11 warnings list 8 and add "...
                // và 3".
                warnNote = "\n\n⚠ Cảnh báo:\n  • " + string.Join("\n  • ", result.Warnings.Take(8));
                if (result.Warnings.Count > 8)
                    warnNote += $"\n  • ... và {result.Warnings.Count - 8} cảnh báo khác (xem Output log)";
            }
            var errNote = "";
            if (result.Errors.Count > 0)
            {
                // Row errors are capped at eight in the same way, and any error turns the final
                // message into a warning.
                errNote = "\n\n✗ Lỗi dòng:\n  • " + string.Join("\n  • ", result.Errors.Take(8));
                if (result.Errors.Count > 8)
                    errNote += $"\n  • ... và {result.Errors.Count - 8} lỗi khác (xem Output log)";
            }

            BTMessage.Show(
                $"✓ Import cấp phối xong.\n\n{result}{warnNote}{errNote}\n\n" +
                $"Cấp phối mới dùng được ngay trong dialog chọn cấp phối.",
                "Import cấp phối", MessageButtons.OK, result.Errors.Count > 0 ? MessageInfo.Warning : MessageInfo.Information);
        }

        #endregion

        /// <summary>
        /// Closes with DialogResult false; with pending edits the user must confirm with Yes to
        /// discard them, and any other answer keeps the window open.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (_isDirty)
            {
                var res = BTMessage.Show(
                    "Bạn có thay đổi chưa áp dụng. Bỏ qua?",
                    "Xác nhận hủy", MessageButtons.YesNo, MessageInfo.Question);
                if (res != MessageResult.Yes) return;
            }
            DialogResult = false;
            Close();
        }
    }
}
