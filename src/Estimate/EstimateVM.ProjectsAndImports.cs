using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using GalvoFen.Commands;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.Terrain;
using GalvoFen.ViewModels;

namespace GalvoFen.Estimate
{
    /// <summary>
    /// ViewModel Lập dự toán.
    /// </summary>
    public partial class EstimateVM : BaseViewModel, IDisposable
    {
        /// <summary>
        /// Báo cho người dùng các dòng nhân công đã được tính lại đơn giá theo
        /// bậc thợ ghi ở tên. Hộp thoại được hiện khi ứng dụng rảnh.
        /// </summary>
        private void ScheduleLaborGradeNotice(EstimateProject project)
        {
            // Nothing to report when the project is missing or no labour line was corrected; no
            // dialog is scheduled in that case.
            if (project == null || project.LaborGradeFixItems.Count == 0)
            {
                return;
            }

            Application app = Application.Current;
            // Without a running WPF application there is no dispatcher to post to, for example
            // when called from a test host, so the notice is dropped and the pending list is left
            // untouched.
            if (app == null)
            {
                return;
            }

            List<LaborGradeFixItem> list =
                project.LaborGradeFixItems.ToList();
            // The pending fixes are copied out and the project's list is cleared before the dialog
            // is queued, so a second call before the app goes idle cannot report the same rows
            // twice; the queued lambda only ever sees the copy.
            project.LaborGradeFixItems.Clear();

            // ApplicationIdle defers the dialog until loading and binding have settled, so the
            // message box never interrupts a half-built screen. Any failure inside the callback is
            // swallowed so that a notice can never crash the dispatcher loop.
            app.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                try
                {
                    // The corrected unit prices changed the project, so a save is queued before
                    // the dialog blocks on user input.
                    DebounceSave();
                    BTMessage.Show(
                        BuildLaborGradeMessage(list),
                        MessageInfo.Warning,
                        MessageButtons.OK,
                        "Đã sửa đơn giá nhân công",
                        null,
                        MessageResult.None);
                }
                catch (Exception)
                {
                }
            }));
        }

        /// <summary>
        /// Nội dung hộp thoại "Đã sửa đơn giá nhân công". Dựng ở hàm thuần
        /// (không phụ thuộc Application/UI) để kiểm thử được chuỗi: công tác
        /// nào, tên nhãn hiện tại, đơn giá đổi ra sao, kèm mã định mức.
        /// </summary>
        public static string BuildLaborGradeMessage(
            IReadOnlyList<LaborGradeFixItem> list)
        {
            // The vi-VN culture gives the "N0" format a dot as thousands separator, so 1234567
            // prints as "1.234.567".
            CultureInfo vi = CultureInfo.GetCultureInfo("vi-VN");
            // Rows are grouped by (version, item) so one work item with several corrected labour
            // lines shows as a single bullet. The count in the header is the number of groups, not
            // the number of lines.
            List<IGrouping<(string, string), LaborGradeFixItem>> groups =
                list.GroupBy(x => (x.VersionName, x.ItemId)).ToList();
            // The grand total sums every line in the input, including groups beyond the first ten
            // that are not listed individually, so it can exceed the sum of the printed bullets.
            double total = list.Sum(x => x.DeltaAmount);

            StringBuilder sb = new StringBuilder();
            sb.Append("Có ").Append(groups.Count)
                .Append(" công tác có dòng nhân công chưa ghi bậc thợ nên đơn giá đã tính theo bậc bình quân. ")
                .Append("Đơn giá các dòng đó đã tính lại theo đúng bậc ghi ở tên:\n\n");

            // Đa phiên bản + công tác trùng mã/tên ⇒ phiên bản đi kèm để
            // truy ra đúng dòng; còn không thì gọn.
            bool multiVersion = groups
                .Select(g => g.Key.Item1)
                .Distinct().Count() > 1;

            // At most ten groups are listed to keep the dialog readable; the rest are summarised
            // in a single "(và N công tác khác)" line.
            foreach (IGrouping<(string, string), LaborGradeFixItem> grp
                in groups.Take(10))
            {
                // Old and new price, resource name and norm code come from the first line of the
                // group only; just the increase is summed over the group. With two lines of +5 000
                // and +3 000, the bullet shows the first line's prices and "tăng 8.000 đồng".
                LaborGradeFixItem first = grp.First();
                string chainName = (first.ItemName ?? "").Trim();
                // Names longer than 40 characters are cut to 40 and given "..." so that each
                // bullet stays on one line.
                if (chainName.Length > 40)
                {
                    chainName = chainName.Substring(0, 40).TrimEnd() + "...";
                }
                sb.Append("- ");
                // The version tag is printed only when the list spans more than one version, since
                // only then can two bullets share a code or name.
                if (multiVersion
                    && !string.IsNullOrWhiteSpace(first.VersionName))
                {
                    sb.Append('[').Append(first.VersionName.Trim()).Append("] ");
                }
                if (!string.IsNullOrWhiteSpace(first.NormCode))
                {
                    sb.Append(first.NormCode.Trim()).Append("  ");
                }
                sb.Append(chainName).Append(": ")
                    .Append(first.ResourceName).Append(' ')
                    .Append(first.OldPrice.ToString("N0", vi)).Append(" thành ")
                    .Append(first.NewPrice.ToString("N0", vi)).Append(" (tăng ")
                    .Append(grp.Sum(y => y.DeltaAmount).ToString("N0", vi)).Append(" đồng)").Append('\n');
            }

            if (groups.Count > 10)
            {
                sb.Append("(và ").Append(groups.Count - 10)
                    .Append(" công tác khác)\n");
            }

            sb.Append("\nTiền nhân công tăng ")
                .Append(total.ToString("N0", vi)).Append(" đồng.");
            return sb.ToString();
        }

        /// <summary>
        /// Văn bản hướng dẫn chi phí khác mà dự toán sẽ neo đơn giá vào.
        /// 
        /// <para>
        /// Setter: khi <c>_loadingOtherCostRegulation</c> = false và thay
        /// giá trị thực sự &rarr; đổi <c>_project.OtherCostRegulationCode</c>,
        /// nạp lại ma trận vào <c>_estimateService</c>, tính lại tỷ lệ chi phí
        /// tư vấn và cập nhật <c>StatusMessage</c>.
        /// </para>
        /// </summary>
        public OtherCostRegulation SelectedOtherCostRegulation
        {
            get => _selectedOtherCostRegulation;
            set
            {
                // SetProperty returns false when the value is unchanged, so reselecting the same
                // document does no reload.
                if (!SetProperty(ref _selectedOtherCostRegulation, value)) return;
                // While LoadOtherCostRegulations is filling the list, the change only updates the
                // backing field, so the project code and matrix are not rewritten halfway through
                // loading.
                if (_loadingOtherCostRegulation) return;
                // A null selection, for example when the list is cleared, leaves the project's
                // code as it was.
                if (_project == null || value == null) return;

                _project.OtherCostRegulationCode = value.Code;
                // The matrix must be reloaded before the consulting rates are recomputed, because
                // those rates are read from the engine.
                ReloadOtherCostMatrixIntoEngine();
                UpdateConsultingRates();
                StatusMessage = $"Đã đổi văn bản Chi phí khác: {value.DisplayName}";
            }
        }

        /// <summary>Nạp danh sách văn bản + chọn văn bản mặc định.</summary>
        private void LoadOtherCostRegulations()
        {
            // Guard flag so that any selection change raised during the reload does not fire the
            // setter's side effects; it is reset in finally even if loading throws.
            _loadingOtherCostRegulation = true;
            try
            {
                OtherCostRegulations.Clear();
                var master = App.SharedMasterDb;
                if (master != null)
                {
                    var svc = new OtherCostFeeService(master);
                    foreach (var r in svc.GetRegulations(crawledOnly: true))
                    {
                        OtherCostRegulations.Add(r);
                    }
                }

                // Chuỗi văn bản theo ngày hiệu lực rồi thứ tự khai báo.
                _estimateService.SetOtherCostRegulationChain(
                    OtherCostRegulations
                        .OrderBy(r => r.EffectiveDate)
                        .ThenBy(r => r.SortOrder)
                        .Select(r => r.Code));

                if (_project == null) return;
                string current = _project.OtherCostRegulationCode;
                var selected = OtherCostRegulations.FirstOrDefault(r => r.Code == current);
                if (selected != null)
                {
                    // The backing field is set directly instead of through the property to avoid
                    // its side effects; PropertyChanged is raised by hand afterwards.
                    _selectedOtherCostRegulation = selected;
                }
                else
                {
                    // Mặc định: phần tử cuối danh sách.
                    var fallback = OtherCostRegulations.LastOrDefault();
                    _selectedOtherCostRegulation = fallback;
                    if (fallback != null) _project.OtherCostRegulationCode = fallback.Code;
                }
                OnPropertyChanged(nameof(SelectedOtherCostRegulation));

                // Nạp ma trận cho văn bản đang dùng.
                ReloadOtherCostMatrixIntoEngine();
            }
            catch (Exception)
            {
                // tolerant startup
            }
            finally
            {
                _loadingOtherCostRegulation = false;
            }
        }

        /// <summary>
        /// Nạp ma trận chi phí khác của văn bản hiện hành vào <c>_estimateService</c>.
        /// Cũng gọi lại sau mỗi lần đổi văn bản ở setter
        /// <see cref="SelectedOtherCostRegulation"/>.
        /// </summary>
        private void ReloadOtherCostMatrixIntoEngine()
        {
            var master = App.SharedMasterDb;
            // Without a master database there is nothing to load and the engine keeps the matrix
            // it already has.
            if (master == null) return;
            try
            {
                var svc = new OtherCostFeeService(master);
                svc.LoadIntoEngine(_estimateService);
            }
            catch (Exception)
            {
                // tolerant
            }
        }

        /// <summary>Lệnh nạp khối lượng đất từ mô hình địa hình</summary>
        public ICommand TerrainImportCommand
        {
            get
            {
                return _terrainImportCommand ?? (_terrainImportCommand = new RelayCommand(
                    _ => ImportTerrain()));
            }
        }

        /// <summary>
        /// Nạp khối lượng đất từ khảo sát địa hình vào các công tác của phiên bản đang mở:
        /// thêm dòng mới, cập nhật dòng đã nạp trước hoặc xoá dòng không còn dùng.
        /// </summary>
        private void ImportTerrain()
        {
            if (_project?.ActiveVersion == null)
            {
                BTMessage.Show("Chưa có phiên bản dự toán để đưa khối lượng đất vào.",
                    "Địa hình", MessageButtons.OK, MessageInfo.Information);
                return;
            }

            // Templates are reloaded on every import so that seed files added since the last run
            // are picked up.
            NormTemplates.Load();
            if (NormTemplates.Count == 0)
            {
                BTMessage.Show(
                    "Chưa có mẫu công tác nào (Resources/Seeds/*_NormTemplates*.json) nên chưa dựng được công tác đất.",
                    "Địa hình", MessageButtons.OK, MessageInfo.Warning);
                return;
            }

            var items = _project.ActiveVersion.Items;
            var dialog = new TerrainEstimateWIN(NormTemplates, items)
            {
                Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            };
            // Cancel or an empty result changes nothing, and no save is triggered.
            if (dialog.ShowDialog() != true || dialog.Result.Count == 0) return;

            int added = 0, updated = 0, removed = 0;
            EstimateItem last = null;

            foreach (TerrainEstLine src in dialog.Result)
            {
                // A removal counts only if the row was still in the collection; a row already
                // deleted by the user is skipped without error.
                if (src.Action == "remove")
                {
                    if (src.Existing != null && items.Remove(src.Existing)) removed++;
                    continue;
                }
                // A line without a norm cannot build or update a work item and is skipped
                // silently.
                if (src.Norm == null) continue;

                EstimateItem target = src.Existing;
                // A linked row that is no longer in the collection is treated as new, so the
                // import places the line again instead of writing to a detached item.
                bool isNew = target == null || !items.Contains(target);

                if (isNew)
                {
                    // Dùng lại dòng trống nếu có, không thì thêm dòng mới.
                    target = items.FirstOrDefault(IsBlankRow);
                    if (target == null)
                    {
                        target = new EstimateItem();
                        HookItem(target);
                        items.Add(target);
                    }

                    // New rows take the version's pricing date before the norm is assigned,
                    // presumably so the assigned prices are looked up for that date.
                    target.PricingDate = _project.ActiveVersion.PricingDate;
                    AssignNormToItem(target, src.Norm);
                    added++;
                }
                else if (src.Action == "norm")
                {
                    // Đổi mẫu công tác: gán lại định mức
                    AssignNormToItem(target, src.Norm);
                    updated++;
                }
                else
                {
                    // Any other action on an existing row updates only quantity, source, link and
                    // notes below; the norm is kept.
                    updated++;
                }

                // QuantitySource stores the survey key, which is how a later import recognises
                // rows it created earlier and updates them instead of adding more.
                target.Quantity     = src.Quantity;
                target.QuantitySource = src.Key;
                if (!string.IsNullOrEmpty(src.TaskId)) target.LinkedTaskId = src.TaskId;
                // Chỉ ghi đè ghi chú khi dòng mới, ghi chú trống hoặc ghi chú do lần nạp trước sinh ra.
                if (isNew
                    || string.IsNullOrWhiteSpace(target.Notes)
                    || target.Notes.StartsWith("Địa hình:", StringComparison.Ordinal)
                    || target.Notes.StartsWith("Hệ chống:", StringComparison.Ordinal)
                    || target.Notes.StartsWith("Tường chắn:", StringComparison.Ordinal))
                {
                    target.Notes = src.Note;
                }
                last = target;
            }

            // Totals are recomputed once after the whole batch rather than per row.
            _project.RecomputeTotals();
            NotifyAllTotalsChanged();
            if (last != null)
            {
                SelectedItem = last;
                NotifyPossibleRowFilled(last);
            }
            DebounceSave();

            var parts = new List<string>();
            if (added > 0)   parts.Add($"thêm {added}");
            if (updated > 0) parts.Add($"cập nhật {updated}");
            if (removed > 0) parts.Add($"xoá {removed}");
            StatusMessage = $"Khối lượng địa hình, hệ chống, tường chắn: " +
                (parts.Count > 0 ? string.Join(", ", parts) : "không đổi") + " dòng.";
        }

        /// <summary>
        /// Tạo một dự toán mới từ form tạo dự toán. Phiên bản đầu tiên
        /// mang tên "Dự toán gốc".
        /// </summary>
        public void NewProjectFromSpec(NewProjectSpec spec)
        {
            // A null spec is a caller error, while blank fields inside the spec fall back to
            // defaults such as "Dự toán mới" and labour region "II".
            if (spec == null) throw new ArgumentNullException(nameof(spec));

            var project = new EstimateProject
            {
                Name              = string.IsNullOrWhiteSpace(spec.Name) ? "Dự toán mới" : spec.Name.Trim(),
                ProvinceCode      = spec.ProvinceCode ?? "",
                LaborRegion       = string.IsNullOrEmpty(spec.LaborRegion) ? "II" : spec.LaborRegion,
                WardCode          = spec.WardCode,
                WorkType          = spec.WorkType ?? "",
                // Chọn nguồn các loại chi phí khác mặc định của dự án mới
                ConsultingRegulationCode    = spec.ConsultingRegulationCode ?? "",
                ProjectMgmtRegulationCode   = spec.ProjectMgmtRegulationCode ?? "",
                OtherCostRegulationCode     = spec.OtherCostRegulationCode ?? "",
                MachineShiftRegulationCode  = spec.MachineShiftRegulationCode ?? ""
            };

            var firstVersion = new EstimateVersion
            {
                ProjectId   = project.Id,
                VersionName = "Dự toán gốc",
                Stage       = EstimateStage.DetailedDesign,
                PricingDate = DateTime.Today
            };
            // The first version is its own root; later versions derived from it will point back to
            // this id.
            firstVersion.RootVersionId = firstVersion.Id;
            project.Versions.Add(firstVersion);
            project.ActiveVersion = firstVersion;

            foreach (ConsultingFeeItem item in ConsultingFeeRegistry.CreateDefault())
            {
                project.ConsultingFees.Add(item);
            }
            // Default other-cost items are seeded only when the new project has none.
            SeedDefaultOtherCostItems(project);

            Project = project;
            StatusMessage = $"Đã tạo: {project.Name} - {WorkTypeRegistry.DisplayName(project.WorkType)} " +
                            $"({project.ProvinceCode}, Vùng {project.LaborRegion})";
            // The new project is saved right away, without the usual debounce.
            Save();
        }

        /// <summary>
        /// Đảm bảo <c>_project.OtherCostRegulationCode</c> luôn trỏ đến một văn bản
        /// hợp lệ trong master.db.
        /// 
        /// <para>
        /// Nếu code đã có và tồn tại &rarr; giữ nguyên; nếu không tồn tại hoặc rỗng
        /// &rarr; gán code của văn bản mới nhất (nếu có).
        /// </para>
        /// </summary>
        public void EnsureOtherCostRegulationCode()
        {
            if (_project == null) return;
            if (!string.IsNullOrEmpty(_project.OtherCostRegulationCode))
            {
                // Code đã có giá trị — kiểm tra tồn tại trong DB rồi quyết định
                // có cần fallback hay không.
                var master = App.SharedMasterDb;
                if (master == null) return;
                try
                {
                    var svc = new OtherCostFeeService(master);
                    var regs = svc.GetRegulations(crawledOnly: true);
                    // A code that exists among the crawled documents is left untouched. If the
                    // database read fails the code is also kept, even if it may be stale.
                    if (regs.Any(r => r.Code == _project.OtherCostRegulationCode))
                    {
                        return; // giữ nguyên, hợp lệ
                    }
                    // Code không tồn tại trong master.db — fallback.
                    var latest = svc.GetLatestRegulation();
                    if (latest != null)
                        _project.OtherCostRegulationCode = latest.Code;
                }
                catch (Exception)
                {
                    // tolerant
                }
                return;
            }

            // code rỗng hoàn toàn — fallback ngay
            string fallback = TryGetLatestOtherCostRegulationCode();
            if (!string.IsNullOrEmpty(fallback))
                _project.OtherCostRegulationCode = fallback;
        }

        private string TryGetLatestOtherCostRegulationCode()
        {
            try
            {
                var master = App.SharedMasterDb;
                if (master == null) return "";
                var svc = new OtherCostFeeService(master);
                var latest = svc.GetLatestRegulation();
                return latest?.Code ?? "";
            }
            catch
            {
                return "";
            }
        }

        private static void SeedDefaultOtherCostItems(EstimateProject p)
        {
            if (p == null) return;
            // An existing list is never merged or overwritten.
            if (p.OtherCostItems.Count > 0) return;

            List<OtherCostItem> defaults;
            try
            {
                var master = App.SharedMasterDb;
                if (master != null)
                {
                    var svc = new OtherCostFeeService(master);
                    // Definitions come from master.db after seeding it if it is empty. When there
                    // is no database, or reading it fails, the built-in defaults are used so a
                    // project always gets other-cost items.
                    svc.SeedIfEmpty();
                    defaults = OtherCostRegistry.CreateDefaultFrom(svc.GetDefinitions());
                }
                else
                {
                    defaults = OtherCostRegistry.CreateDefault();
                }
            }
            catch
            {
                defaults = OtherCostRegistry.CreateDefault();
            }

            foreach (var item in defaults)
            {
                p.OtherCostItems.Add(item);
            }
        }

        // Mẫu công tác tải từ Resources/Seeds/*_NormTemplates*.json.
        private NormTemplateService NormTemplates
        {
            get
            {
                if (_normTemplateService == null)
                    _normTemplateService = new NormTemplateService();
                return _normTemplateService;
            }
        }

        /// <summary>
        /// Tạo một công tác mới từ thư viện mẫu công tác (NormTemplates).
        /// Nếu chưa có mẫu &rarr; hỏi mở bảng tra định mức có sẵn.
        /// </summary>
        public ICommand CreateWorkItemCommand
        {
            get
            {
                return _createWorkItemCommand ?? (_createWorkItemCommand = new RelayCommand(
                    _ => CreateWorkItem()));
            }
        }

        private void CreateWorkItem()
        {
            if (_project?.ActiveVersion == null)
            {
                BTMessage.Show("Chưa có phiên bản dự toán để thêm công tác.",
                    "Tạo công tác", MessageButtons.OK, MessageInfo.Information);
                return;
            }

            NormTemplates.Load();
            if (NormTemplates.Count == 0)
            {
                var ask = BTMessage.Show(
                    "Chưa có mẫu công tác nào trong thư mục Seeds.\n\n" +
                    "Kiểm tra Resources/Seeds/*_NormTemplates*.json (vd TT12-2021_NormTemplates*.json, TT09-2024_NormTemplates.json).\n\n" +
                    "Mở bảng tra định mức có sẵn thay thế?",
                    "Tạo công tác", MessageButtons.YesNo, MessageInfo.Warning);
                // When no template exists the user may go to the norm lookup instead, and the
                // command ends either way.
                if (ask == MessageResult.Yes) BrowseNorm(null);
                return;
            }

            var dialog = new CreateWorkItemDialog(NormTemplates, _normLibrary)
            {
                Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            };
            if (dialog.ShowDialog() != true || dialog.ResultNorm == null) return;

            var items = _project.ActiveVersion.Items;
            // Dùng lại dòng trống nếu có, không thì thêm dòng mới.
            var target = items.FirstOrDefault(IsBlankRow);
            if (target == null)
            {
                target = new EstimateItem();
                HookItem(target);
                items.Add(target);
            }

            target.Name = dialog.ResultNorm.Name;
            target.Unit = dialog.ResultNorm.Unit;
            // A new item starts with quantity 1 so its amount equals the unit price until the user
            // enters a real quantity.
            target.Quantity = 1;
            target.PricingDate = _project.ActiveVersion.PricingDate;

            AssignNormToItem(target, dialog.ResultNorm);

            SelectedItem = target;
            _project.RecomputeTotals();
            NotifyAllTotalsChanged();
            DebounceSave();
            NotifyPossibleRowFilled(target);
            if (dialog.SavedToLibrary)
            {
                // The norm is mirrored to the company store only when the dialog reported it was
                // saved to the library.
                MirrorNormToCompanyStore(dialog.ResultNorm);
            }
            string savedNote = dialog.SavedToLibrary ? " (đã lưu vào thư viện)" : "";
            StatusMessage = $"Đã tạo công tác {dialog.ResultNorm.Code} - {dialog.ResultNorm.Name}{savedNote}.";
        }

        /// <summary>
        /// Mở PriceBindingDialog cho công tác đang chọn. Nếu dialog OK và có gán mới
        /// &rarr; tính lại tổng + lưu dự toán.
        /// </summary>
        public ICommand OpenPriceBindingCommand
        {
            get
            {
                return _openPriceBindingCommand ?? (_openPriceBindingCommand = new RelayCommand(
                    _ => OpenPriceBinding(),
                    _ => HasSelectedItem));
            }
        }

        private void OpenPriceBinding()
        {
            if (_project == null) { StatusMessage = "Chưa có dự án."; return; }
            var selected = SelectedItem;
            if (selected == null) { StatusMessage = "Hãy chọn 1 công tác để gán đơn giá địa phương."; return; }
            // Price binding works on the resource lines, so an item without resources has nothing
            // to bind.
            if (selected.Resources == null || selected.Resources.Count == 0)
            {
                StatusMessage = "Công tác này chưa có hao phí để gán.";
                return;
            }
            if (_priceService == null)
            {
                StatusMessage = "Chưa mở master.db - không tra được giá để gán.";
                return;
            }
            // Local prices are keyed by province, so a project without a province cannot be bound.
            if (string.IsNullOrEmpty(_project.ProvinceCode))
            {
                StatusMessage = "Dự án chưa chọn Tỉnh - không có cơ sở neo giá địa phương.";
                return;
            }

            var dlg = new PriceBindingDialog(_project, selected, _priceService)
            {
                Owner = Application.Current?.MainWindow,
            };
            // Totals and save are skipped when the dialog closes with OK but nothing was applied.
            if (dlg.ShowDialog() == true && dlg.Changed)
            {
                RefreshTotals();
                RequestSave();
                StatusMessage = $"Đã gán {dlg.AppliedCount} đơn giá địa phương cho \"{selected.Name}\" & tính lại.";
            }
        }

        // ==========================================================
        // Bảng tổng hợp chi phí dự toán
        // ==========================================================
        public ICommand ExportBidSummaryCommand
        {
            get
            {
                return _exportBidSummaryCommand ?? (_exportBidSummaryCommand = new RelayCommand(
                    _ => ExportBidSummary()));
            }
        }

        public ICommand ExportBidSummaryPdfCommand
        {
            get
            {
                return _exportBidSummaryPdfCommand ?? (_exportBidSummaryPdfCommand = new RelayCommand(
                    _ => ExportBidSummaryPdf()));
            }
        }

        public ICommand EditBidSummaryPdfSettingsCommand
        {
            get
            {
                return _editBidSummaryPdfSettingsCommand ?? (_editBidSummaryPdfSettingsCommand = new RelayCommand(
                    _ => EditBidSummaryPdfSettings()));
            }
        }

        /// <summary>Tổng chi phí dự toán (bid) cho header</summary>
        public double BidSummaryGrandTotal
        {
            get
            {
                var p = _project;
                if (p?.ActiveVersion == null) return 0;
                // The whole bid calculation runs on every read of this property; it returns 0
                // without an active version.
                return BidCalc.Compute(p).GrandTotal;
            }
        }

        public string BidSummaryProjectName => _project?.Name ?? "(chưa có dự án)";

        public double BidSummaryCoefficient => _project?.BidCoefficient ?? 1d;

        /// <summary>
        /// Dựng lại bảng Chi phí dự toán từ <see cref="BidCalc"/>.
        /// </summary>
        public void RebuildBidSummary()
        {
            BidSummaryRows.Clear();
            OnPropertyChanged(nameof(BidSummaryProjectName));
            OnPropertyChanged(nameof(BidSummaryCoefficient));

            var p = _project;
            if (p == null) { OnPropertyChanged(nameof(BidSummaryGrandTotal)); return; }

            var result = BidCalc.Compute(p);
            foreach (var line in BidCalc.Lines(p, result))
            {
                SummaryRowStyle rowStyle =
                    line.Kind == ConstructionLineKind.Section    ? SummaryRowStyle.Section :
                    line.Kind == ConstructionLineKind.Total      ? SummaryRowStyle.Total :
                    line.Kind == ConstructionLineKind.GrandTotal ? SummaryRowStyle.GrandTotal :
                    (line.Symbol == "NC" ? SummaryRowStyle.SubSection : SummaryRowStyle.Item);

                BidSummaryRows.Add(new MucSummaryRow
                {
                    Stt      = line.Stt,
                    Content  = line.Content,
                    Formula  = line.Formula,
                    Value    = line.Value ?? 0,
                    Symbol   = line.Symbol,
                    RowStyle = rowStyle
                });
            }
            OnPropertyChanged(nameof(BidSummaryGrandTotal));
        }

        /// <summary>
        /// Phát khi người dùng yêu cầu xuất bảng tổng hợp chi phí ra Excel.
        /// </summary>
        public event EventHandler BidSummaryExportRequested;

        private void ExportBidSummary()
        {
            if (_project == null) return;
            BidSummaryExportRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Phát khi người dùng yêu cầu xuất bảng tổng hợp chi phí ra PDF.
        /// </summary>
        public event EventHandler BidSummaryPdfExportRequested;

        private void ExportBidSummaryPdf()
        {
            if (_project == null) return;
            BidSummaryPdfExportRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Phát khi người dùng yêu cầu mở cài đặt PDF của bảng tổng hợp chi phí.
        /// </summary>
        public event EventHandler BidSummaryPdfSettingsRequested;

        private void EditBidSummaryPdfSettings()
        {
            if (_project == null) return;
            BidSummaryPdfSettingsRequested?.Invoke(this, EventArgs.Empty);
        }
        // ==========================================================
        // Bảng tổng hợp đơn giá dự thầu
        // ==========================================================
        public ICommand ExportBidTableCommand
        {
            get
            {
                return _exportBidTableCommand ?? (_exportBidTableCommand = new RelayCommand(
                    _ => ExportBidTable()));
            }
        }

        public ICommand ExportBidTablePdfCommand
        {
            get
            {
                return _exportBidTablePdfCommand ?? (_exportBidTablePdfCommand = new RelayCommand(
                    _ => ExportBidTablePdf()));
            }
        }

        public ICommand EditBidTablePdfSettingsCommand
        {
            get
            {
                return _editBidTablePdfSettingsCommand ?? (_editBidTablePdfSettingsCommand = new RelayCommand(
                    _ => EditBidTablePdfSettings()));
            }
        }

        public string BidTableProjectName => _project?.Name ?? "(chưa có dự án)";

        /// <summary>
        /// Hệ số bid. Lưu qua <see cref="EstimateProject.BidCoefficient"/>,
        /// kick <see cref="RebuildBidTable"/> ngay để cột Đơn giá bid cập nhật.
        /// </summary>
        public double BidCoefficient
        {
            get { return _project?.BidCoefficient ?? 1d; }
            set
            {
                var p = _project;
                if (p == null) return;
                // Negative coefficients are clamped to 0. Changes below 1e-9 count as no change,
                // so rounding noise from two-way binding does not trigger a rebuild and save.
                double v = Math.Max(0, value);
                if (Math.Abs(p.BidCoefficient - v) < 1e-9) return;
                p.BidCoefficient = v;
                OnPropertyChanged(nameof(BidCoefficient));
                OnPropertyChanged(nameof(BidCoefficientPercent));
                RebuildBidTable();
                RequestSave();
            }
        }

        public string BidCoefficientPercent
        {
            get
            {
                // The coefficient is shown as a percentage change: 1.05 reads "tăng 5%", 0.97
                // reads "giảm 3%", and values within 1e-6 of 1 read as equal to the estimate.
                double v = ((_project?.BidCoefficient ?? 1d) - 1d) * 100d;
                if (Math.Abs(v) < 1e-6) return "đúng giá dự toán (×1,000)";
                return !(v < 0) ? $"tăng {v:0.##}% so với dự toán" : $"giảm {Math.Abs(v):0.##}% so với dự toán";
            }
        }

        /// <summary>Tổng giá dự thầu của các công tác</summary>
        public double BidGrandTotal
        {
            get
            {
                var items = _project?.ActiveVersion?.Items;
                if (items == null) return 0;
                double sum = 0;
                // The coefficient is read once from BidCalc and applied to every item, so the
                // header total matches the sum of the table's rows.
                double c = BidCalc.Coefficient(_project);
                foreach (EstimateItem it in items) sum += BidCalc.BidAmount(it, c);
                return sum;
            }
        }

        /// <summary>
        /// Dựng lại bảng Tổng hợp đơn giá dự thầu từ items hiện tại, kèm dòng cộng
        /// chi phí trực tiếp dự thầu.
        /// </summary>
        public void RebuildBidTable()
        {
            BidTableRows.Clear();
            OnPropertyChanged(nameof(BidTableProjectName));
            OnPropertyChanged(nameof(BidCoefficient));
            OnPropertyChanged(nameof(BidCoefficientPercent));

            var items = _project?.ActiveVersion?.Items;
            if (items == null)
            {
                OnPropertyChanged(nameof(BidGrandTotal));
                return;
            }

            double c = BidCalc.Coefficient(_project);
            double grandBid = 0;
            foreach (EstimateItem it in items)
            {
                double est = BidCalc.EstimateUnitPrice(it);
                double unitBid = BidCalc.BidUnitPrice(it, c);
                double lineBid = BidCalc.BidAmount(it, c);
                grandBid += lineBid;

                BidTableRows.Add(new BidTableRow
                {
                    Code              = it.NormCode,
                    Content           = it.Name,
                    Unit              = it.Unit,
                    Quantity          = it.Quantity,
                    EstimateUnitPrice = est,
                    BidUnitPrice      = unitBid,
                    BidAmount         = lineBid,
                    RowKind           = BidRowKind.Work
                });
            }

            // The total row is always appended, even when the version has no items, in which case
            // its amount is 0.
            BidTableRows.Add(new BidTableRow
            {
                Code              = "",
                Content           = "CỘNG CHI PHÍ TRỰC TIẾP DỰ THẦU (T)",
                Unit              = "",
                BidAmount         = grandBid,
                RowKind           = BidRowKind.GrandTotal
            });

            OnPropertyChanged(nameof(BidGrandTotal));
        }

        /// <summary>Phát khi người dùng yêu cầu xuất bảng đơn giá dự thầu.</summary>
        public event EventHandler BidTableExportRequested;
    }
}
