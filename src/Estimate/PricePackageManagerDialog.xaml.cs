/*
 * Builds a WPF dialog that lists every province from ProvinceRegistry with the state of its
 * installed price packages, and lets the user add, download or remove those packages. Construction
 * checks the two services and applies license-based visibility. The Loaded handler then fills the
 * grid from local data, re-selects the focus province, and fetches the server catalog, which
 * refreshes the grid again to fill the server column. Importing a file, downloading and removing
 * each rebuild the grid through RefreshList and re-select the affected province; importing and
 * downloading also recompute pending updates. Importing a file and downloading both pass the
 * license gate in EnsureCanImportNew first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Estimate
{
    /// <summary>
    /// Quản lý Gói đơn giá tỉnh (xem ProvincePricePackage):
    /// user nạp gói giá từ .inbprice hoặc tải từ máy chủ,
    /// không có quyền thì chỉ xem được gói đã nạp; riêng Nội bộ có thêm Import Excel + Xuất gói.
    /// </summary>
    public partial class PricePackageManagerDialog : Window
    {
        /// <summary>
        /// Reads the installed packages, imports .inbprice files and removes a province's data; the
        /// constructor builds it from the master database and the price service.
        /// </summary>
        private readonly ProvincePriceImporter _importer;
        private readonly MasterDbContext _masterDb;
        /// <summary>
        /// Blank or whitespace input becomes null, and other values are trimmed, so lookups never
        /// see padded codes.
        /// </summary>
        private readonly string? _focusProvinceCode;

        // Cột "Mới trên máy chủ" — chỉ hiện khi đã lấy được catalog gói giá.
        private bool _serverLoaded;
        /// <summary>
        /// Guards the async download handler against running again while a download loop is still
        /// awaiting; the download button is also disabled for that time.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// The grid keeps this one collection as its ItemsSource; RefreshList clears and refills it
        /// in place rather than replacing it.
        /// </summary>
        private readonly ObservableCollection<ProvinceStatusRow> _rows = new();

        /// <param name="focusProvinceCode">Định vị + chọn sẵn tỉnh này (null = không chọn sẵn)</param>
        public PricePackageManagerDialog(
            MasterDbContext masterDb, PriceCatalogService priceService, string? focusProvinceCode = null)
        {
            InitializeComponent();
            _masterDb = masterDb ?? throw new ArgumentNullException(nameof(masterDb));
            _importer = new ProvincePriceImporter(masterDb, priceService ?? throw new ArgumentNullException(nameof(priceService)));
            DgProvinces.ItemsSource = _rows;
            _focusProvinceCode = string.IsNullOrWhiteSpace(focusProvinceCode) ? null : focusProvinceCode.Trim();
            // Runs before the window is shown; EnsureCanImportNew runs it again after the
            // activation dialog, since the license may change there.
            ApplyRoleAndLicenseVisibility();

            // Local data is shown first so the grid fills at once. The server catalog comes last,
            // and on success it refreshes the grid again to fill the server column.
            Loaded += async (_, _) =>
            {
                RefreshList();
                // Must follow RefreshList, because SelectProvince only finds rows that are already
                // in the collection.
                if (_focusProvinceCode != null) SelectProvince(_focusProvinceCode);
                await LoadServerCatalogAsync();
            };
        }

        // ══════ PHÂN QUYỀN THEO LICENSE/ROLE ═══════════════════════════════
        // • Nút "Import Excel" + "Xuất gói tỉnh" và cột bảng thô: CHỈ Nội bộ.
        private void ApplyRoleAndLicenseVisibility()
        {
            bool isInternal = License.LicenseService.Current.IsInternal;
            var adminVis = isInternal ? Visibility.Visible : Visibility.Collapsed;
            PnlAdmin.Visibility = adminVis;
            ColRawEntries.Visibility = adminVis;
        }

        // ══════════ BẢNG TRẠNG THÁI ══════════════════════════════════════════

        private void RefreshList()
        {
            // Groups packages by province code, ignoring case, with newest EffectiveFrom first, so
            // packages[0] below is always the latest period for that province.
            var provincePackages = _importer.GetInstalledPackages()
                .GroupBy(p => p.ProvinceCode, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(p => p.EffectiveFrom).ToList(), StringComparer.OrdinalIgnoreCase);
            // Non-internal licenses get an empty map, so their RawEntryCountText stays empty and a
            // province without packages always shows "- chưa có".
            var rawCounts = License.LicenseService.Current.IsInternal
                ? CountRawEntriesByProvince() : new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // A flat list for the server comparison below, separate from the grouped dictionary.
            var installedPackages = _importer.GetInstalledPackages();
            // Captured before Clear, since clearing the collection drops the grid's selected item.
            string? selected = (DgProvinces.SelectedItem as ProvinceStatusRow)?.Code;

            _rows.Clear();
            int withData = 0;
            foreach (var p in ProvinceRegistry.All)
            {
                var row = new ProvinceStatusRow { Code = p.Code, Name = p.Name };
                if (rawCounts.TryGetValue(p.Code, out int rawCount) && rawCount > 0)
                    row.RawEntryCountText = $"{rawCount:N0} dòng";
                if (provincePackages.TryGetValue(p.Code, out var packages) && packages.Count > 0)
                {
                    withData++;
                    var latest = packages[0];
                    // Totals the rows of all periods, not just the latest one. Example: two
                    // packages with 1000 and 1500 rows give a count of 2500.
                    int entryCount = packages.Sum(p => p.EntryCount);
                    row.HasData = true;
                    row.StatusText = "✓ Có dữ liệu";
                    // With three packages, the latest PriceKy is shown followed by "(+2 kỳ)".
                    row.PriceKy = packages.Count == 1 ? latest.PriceKy : $"{latest.PriceKy}  (+{packages.Count - 1} kỳ)";
                    row.EntryCountText = $"{entryCount:N0} dòng";
                    // Date of the latest package's installation, converted from UTC to local time.
                    row.InstalledText = latest.InstalledAtUtc.ToLocalTime().ToString("dd/MM/yyyy");
                }
                else
                {
                    row.HasData = false;
                    // Raw rows that exist without a package mark the province as imported but not
                    // yet packaged; only internal licenses can reach that branch.
                    row.StatusText = string.IsNullOrEmpty(row.RawEntryCountText) ? "- chưa có" : "✎ Chưa đóng gói";
                    row.PriceKy = "";
                    row.EntryCountText = "";
                    row.InstalledText = "";
                }

                // Catalog trên máy chủ đã tải
                if (_serverLoaded)
                {
                    var server = PriceUpdateService.PackagesFor(p.Code);
                    if (server.Count > 0)
                    {
                        // Counts catalog packages for this province that are absent or outdated
                        // compared with what is installed; a non-zero count is appended to the
                        // range text.
                        int missing = PriceUpdateService.MissingOrOutdatedFor(p.Code, installedPackages).Count;
                        row.ServerText = PriceUpdateService.DescribeRange(server)
                            + (missing > 0 ? $", {missing} chưa tải" : "");
                        row.ServerMissing = missing;
                    }
                }
                _rows.Add(row);
            }

            // Restores the selection captured before the rebuild, if that province is still
            // present.
            if (selected != null) SelectProvince(selected);
            // Counts only provinces with at least one installed package; raw rows alone do not
            // count.
            TxtFooter.Text = $"{withData}/{ProvinceRegistry.All.Length} tỉnh đã có dữ liệu giá";
        }

        /// <summary>Số dòng giá không thuộc gói đã đăng ký (bảng thô) gom theo tỉnh.</summary>
        private Dictionary<string, int> CountRawEntriesByProvince()
        {
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // IDs of registered packages; price entries whose PackageId is null or missing
                // from this list count as raw.
                var registered = _masterDb.ProvincePricePackages.Select(g => g.Id).ToList();
                var groups = _masterDb.PriceEntries
                    .Where(p => (p.PackageId == null || !registered.Contains(p.PackageId))
                             && p.ProvinceCode != null && p.ProvinceCode != "")
                    .GroupBy(p => p.ProvinceCode)
                    .Select(g => new { g.Key, Count = g.Count() })
                    .ToList();
                foreach (var g in groups)
                {
                    // Trimming can merge codes that the database grouped apart, and the
                    // case-insensitive keys merge casing too. Example: groups "hn" = 3 and "HN " =
                    // 2 give result["hn"] = 5.
                    var code = (g.Key ?? "").Trim();
                    if (code.Length == 0) continue;
                    result[code] = (result.TryGetValue(code, out var cur) ? cur : 0) + g.Count;
                }
            }
            catch { /* không ảnh hưởng việc hiển thị */ }
            return result;
        }

        // ══════ NẠP GÓI TỪ FILE .inbprice ═══════════════════════════════════
        private void BtnImport_Click(object sender, RoutedEventArgs e)
        {
            // The license gate runs before the file picker, so users without the right never reach
            // it.
            if (!EnsureCanImportNew()) return;

            var dlg = new OpenFileDialog
            {
                Title = "Chọn gói đơn giá tỉnh",
                Filter = "Gói đơn giá GalvoFen (*.inbprice)|*.inbprice|Tất cả file (*.*)|*.*",
                CheckFileExists = true
            };
            // ShowDialog returns a nullable bool; only an explicit true continues.
            if (dlg.ShowDialog(this) != true) return;
            ImportPackageFile(dlg.FileName);
        }

        /// <summary>
        /// Nạp gói MỚI cần quyền "local_price_update" (nội bộ luôn được). Không có quyền
        /// thì hỏi có mở màn hình kích hoạt không, rồi trả về false.
        /// </summary>
        private bool EnsureCanImportNew()
        {
            if (License.LicenseService.Current.IsInternal) return true;   // Nội bộ luôn được nạp
            if (License.LicenseService.Current.HasFeature("local_price_update")) return true;

            // Chooses between the activation wording and the upgrade-to-Full wording.
            bool needsActivation = License.LicenseService.Current.NeedsActivation;
            string msg = needsActivation
                ? "Máy này chưa kích hoạt license.\n\nNạp gói đơn giá tỉnh MỚI là tính năng của gói Full.\n\n"
                  + "Mở màn hình kích hoạt để nhập license key?"
                : "Nạp gói đơn giá tỉnh MỚI là tính năng của gói Full.\n\n"
                  + "Bản Trial vẫn dùng bình thường mọi gói giá đã có sẵn trên máy -\n"
                  + "chỉ không nạp thêm được gói mới từ đây.\n\n"
                  + "Mở màn hình kích hoạt để nâng cấp lên Full?";
            if (BTMessage.Show(this, msg,
                    needsActivation ? "Chưa kích hoạt license" : "Yêu cầu gói Full",
                    MessageButtons.YesNo, MessageInfo.Information) == MessageResult.Yes)
            {
                // After activation, visibility and the list are rebuilt, but the method still
                // returns false, so the user must start the import again.
                new License.ActivationDialog { Owner = this }.ShowDialog();
                ApplyRoleAndLicenseVisibility();
                RefreshList();
            }

            return false;
        }

        private void ImportPackageFile(string path)
        {
            InbPriceManifest manifest;
            // Only the manifest is read here, to fill the confirmation; a file that cannot be read
            // is reported and nothing is imported.
            try { manifest = InbPriceFile.Peek(path); }
            catch (Exception ex)
            {
                BTMessage.ShowError(ex.Message, ex, title: "Không đọc được gói", owner: this);
                return;
            }

            // Gói cùng mã đã có trên máy thì nạp lại sẽ thay thế gói đó.
            var existing = _importer.GetInstalledPackages()
                .FirstOrDefault(p => string.Equals(p.Id, manifest.PackageId, StringComparison.OrdinalIgnoreCase));
            string replaceNote = existing != null
                ? "Máy đã có gói tháng này, nạp lại sẽ thay bằng gói đang chọn.\n\n"
                : "Nạp gói đơn giá?\n\n";

            string msg = replaceNote
                       + $"Tỉnh:        {manifest.ProvinceName} ({manifest.ProvinceCode})\n"
                       + $"Kỳ giá:      {manifest.PriceKy}"
                       + (manifest.Revision > 1 ? $" (bản {manifest.Revision})" : "") + "\n"
                       + $"Hiệu lực từ: {manifest.EffectiveFrom:dd/MM/yyyy}\n"
                       + $"Số dòng:     {manifest.EntryCount:N0}\n"
                       + $"Nguồn:       {manifest.SourceDocument}";
            if (BTMessage.Show(this, msg, "Xác nhận nạp gói", MessageButtons.OKCancel, MessageInfo.Question) != MessageResult.OK)
                return;

            try
            {
                // The province is selected after RefreshList so the row exists. The removed count
                // appears only when the import replaced older rows.
                var result = _importer.Import(path);
                RefreshList();
                SelectProvince(result.ProvinceCode);
                string removedNote = result.Removed > 0 ? $"  (xóa {result.Removed:N0} dòng cũ)" : "";
                TxtStatus.Text = $"✓ Đã nạp {result.Inserted:N0} dòng cho {result.ProvinceName}{removedNote}";
                // Recomputes the pending-update state so it takes the newly installed package into
                // account.
                PriceUpdateService.RecomputePending();
            }
            catch (Exception ex)
            {
                BTMessage.ShowError(ex.Message, ex, title: "Lỗi nạp gói", owner: this);
            }
        }

        // ══════ TẢI GÓI GIÁ TỪ MÁY CHỦ ══════════════════════════════════════

        private async System.Threading.Tasks.Task LoadServerCatalogAsync()
        {
            // Without online price updates, both the server column and the download button are
            // hidden, and _serverLoaded stays false.
            if (!PriceUpdateService.CanUsePriceUpdates)
            {
                // Không dùng được cập nhật giá online → ẩn hẳn tính năng tải
                ColServer.Visibility = Visibility.Collapsed;
                BtnDownload.Visibility = Visibility.Collapsed;
                return;
            }
            try
            {
                // On success, the flag is set before RefreshList so that call fills the server
                // column.
                await PriceUpdateService.FetchCatalogAsync();
                _serverLoaded = true;
                PriceUpdateService.RecomputePending();
                RefreshList();
            }
            catch
            {
                // When fetching fails, a previously cached catalog still drives the server column;
                // the status line always reports the failure.
                _serverLoaded = PriceUpdateService.LastCatalog != null;   // có cache thì vẫn dùng
                if (_serverLoaded) RefreshList();
                TxtStatus.Text = "Chưa kết nối được máy chủ giá, vẫn nạp gói từ file được.";
            }
        }

        private async void BtnDownload_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            // Stops with a prompt when no row is selected.
            if (DgProvinces.SelectedItem is not ProvinceStatusRow row)
            {
                BTMessage.Show(this, "Hãy chọn 1 tỉnh trong bảng.", "Chưa chọn tỉnh",
                               MessageButtons.OK, MessageInfo.Information);
                return;
            }
            if (!EnsureCanImportNew()) return;
            // If the first load failed, the fetch is retried here. When it still fails, the
            // handler stops; only the status line, set by the loader's catch path, reports it.
            if (!_serverLoaded)
            {
                await LoadServerCatalogAsync();
                if (!_serverLoaded) return;
            }

            // Compared against the installed packages read now, so packages imported since the
            // last refresh are not downloaded again.
            var todo = PriceUpdateService.MissingOrOutdatedFor(row.Code, _importer.GetInstalledPackages());
            if (todo.Count == 0)
            {
                // Tells apart a server with no packages for the province from a machine that
                // already has all of them.
                int total = PriceUpdateService.PackagesFor(row.Code).Count;
                BTMessage.Show(this,
                    total == 0 ? $"Máy chủ chưa có gói giá của {row.Name}."
                               : $"Máy này đã có đủ {total} tháng giá của {row.Name} trên máy chủ.",
                    "Không có gói mới", MessageButtons.OK, MessageInfo.Information);
                return;
            }

            string list = string.Join(", ", todo.Select(p => p.ShortLabel));
            if (BTMessage.Show(this, $"Tải và nạp {todo.Count} gói giá của {row.Name}:\n{list}?",
                    "Tải từ máy chủ", MessageButtons.OKCancel, MessageInfo.Question) != MessageResult.OK)
                return;

            _busy = true;
            BtnDownload.IsEnabled = false;
            int done = 0, rowsIn = 0;
            var errors = new List<string>();
            try
            {
                // Each package is downloaded and imported in turn, and a failure is recorded
                // without stopping the loop. Example: with 3 packages where the second fails, done
                // = 2, the status shows 2/3 and the warning lists the failed label.
                foreach (var pkg in todo)
                {
                    TxtStatus.Text = $"Đang tải {row.Name} {pkg.ShortLabel} ({done + 1}/{todo.Count})...";
                    try
                    {
                        string file = await PriceUpdateService.DownloadAsync(pkg);
                        var r = _importer.Import(file);
                        rowsIn += r.Inserted;
                        done++;
                    }
                    catch (Exception ex) { errors.Add($"{pkg.ShortLabel}: {ex.Message}"); }
                }
            }
            finally
            {
                // The finally block always clears the busy flag, re-enables the button and
                // refreshes, even if something outside the per-package try throws.
                _busy = false;
                BtnDownload.IsEnabled = true;
                RefreshList();
                SelectProvince(row.Code);
                PriceUpdateService.RecomputePending();
            }

            TxtStatus.Text = $"✓ Đã tải và nạp {done}/{todo.Count} gói ({rowsIn:N0} dòng) cho {row.Name}.";
            if (errors.Count > 0)
                BTMessage.Show(this, "Một số gói chưa tải được:\n\n" + string.Join("\n", errors),
                               "Tải gói giá", MessageButtons.OK, MessageInfo.Warning);
        }

        // ══════ GỠ DỮ LIỆU TỈNH ═════════════════════════════════════════════
        private void BtnRemove_Click(object sender, RoutedEventArgs e)
        {
            // Only rows with installed packages pass; a province with raw rows only cannot be
            // removed here.
            if (DgProvinces.SelectedItem is not ProvinceStatusRow row || !row.HasData)
            {
                BTMessage.Show(this, "Hãy chọn 1 tỉnh đang có dữ liệu để gỡ.", "Chưa chọn tỉnh",
                               MessageButtons.OK, MessageInfo.Information);
                return;
            }
            // The default button is No, so pressing Enter cancels removal of every period.
            if (BTMessage.Show(this,
                    $"Gỡ TOÀN BỘ dữ liệu giá của {row.Name}?\n" +
                    "Thao tác này xóa mọi kỳ giá đã nạp cho tỉnh (không ảnh hưởng tỉnh khác).",
                    "Xác nhận gỡ dữ liệu", MessageButtons.YesNo, MessageInfo.Warning, MessageResult.No)
                != MessageResult.Yes) return;

            try
            {
                // Returns the number of removed price rows, which the status line shows.
                int removed = _importer.RemoveProvince(row.Code);
                RefreshList();
                SelectProvince(row.Code);
                TxtStatus.Text = $"Đã gỡ {removed:N0} dòng giá của {row.Name}.";
            }
            catch (Exception ex)
            {
                BTMessage.ShowError(ex.Message, ex, title: "Lỗi gỡ dữ liệu", owner: this);
            }
        }

        private void SelectProvince(string code)
        {
            // Matches ignoring case; an unknown code leaves the selection unchanged.
            var row = _rows.FirstOrDefault(x => string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase));
            if (row != null)
            {
                DgProvinces.SelectedItem = row;
                DgProvinces.ScrollIntoView(row);
            }
        }

        // ══════════════════════════════════════════════════════════════════
        //  IMPORT EXCEL  (Nội bộ: ghi bảng giá tỉnh từ file Excel)
        // ══════════════════════════════════════════════════════════════════
        private void BtnImportExcel_Click(object sender, RoutedEventArgs e)
        {
            var ctx = EstimateContext.Instance;
            // The Excel import needs the initialized context and all three of its services;
            // without them it reports that and returns.
            if (!ctx.IsInitialized || ctx.PriceService == null || ctx.ResourceMasterService == null || ctx.AliasMapService == null)
            {
                BTMessage.Show(this,
                    "EstimateContext chưa sẵn sàng (chưa mở/tạo dự án).\nHãy mở một dự án trước khi nhập giá.",
                    "Chưa sẵn sàng", MessageButtons.OK, MessageInfo.Warning);
                return;
            }
            var dlg = new ExcelPriceImportDialog(ctx.PriceService, ctx.ResourceMasterService, ctx.AliasMapService)
            { Owner = this };
            // Imported, not the dialog result, tells that the database changed: closing with the
            // window's X leaves the result unset.
            dlg.ShowDialog();
            if (!dlg.Imported) return;

            // Import đã ghi DB — cập nhật bảng trạng thái + focus tỉnh vừa nhập
            RefreshList();
            // With no province code reported, the status line names the chosen file in general
            // terms and no row is selected.
            string code = dlg.ImportedProvinceCode ?? "";
            string provName = "file vừa chọn";
            if (!string.IsNullOrEmpty(code))
            {
                SelectProvince(code);
                // Falls back to the raw code when the registry does not know it.
                provName = ProvinceRegistry.GetByCode(code)?.Name ?? code;
            }

            string msg = $"✓ Đã nhập giá Excel cho {provName}. Bước tiếp: \"Xuất gói tỉnh…\" để đóng thành .inbprice.";
            // A warning about unknown V codes is appended only when the dialog reports a count
            // above zero.
            if (dlg.UnknownVCodeCount > 0)
                msg += $"  ⚠ Còn {dlg.UnknownVCodeCount} Mã V lạ - soát lại file nguồn.";
            TxtStatus.Text = msg;
            // Also set as the tooltip so that a long message can be read in full.
            TxtStatus.ToolTip = msg;
        }

        // ══════════════════════════════════════════════════════════════════
        //  XUẤT GÓI TỈNH  (DB → file .inbprice cho user)
        // ══════════════════════════════════════════════════════════════════
        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            var ctx = EstimateContext.Instance;
            if (!ctx.IsInitialized || ctx.PriceService == null || ctx.ResourceMasterService == null)
            {
                BTMessage.Show(this,
                    "EstimateContext chưa sẵn sàng.", "Lỗi",
                    MessageButtons.OK, MessageInfo.Warning);
                return;
            }

            var dlg = new ExportPackageDialog(ctx.PriceService, ctx.ResourceMasterService, ctx.AliasMapService)
            { Owner = this };
            // The dialog's result is not used, and the list is not refreshed after it closes.
            dlg.ShowDialog();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }

    /// <summary>Một dòng bảng trạng thái gói giá tỉnh.</summary>
    public sealed class ProvinceStatusRow
    {
        /// <summary>
        /// These properties raise no change notifications, so RefreshList builds new rows instead
        /// of editing existing ones; empty defaults leave unused columns blank.
        /// </summary>
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string StatusText { get; set; } = "";
        public string PriceKy { get; set; } = "";
        public string EntryCountText { get; set; } = "";
        public string InstalledText { get; set; } = "";
        public string RawEntryCountText { get; set; } = "";
        public string ServerText { get; set; } = "";
        /// <summary>
        /// BtnRemove_Click only acts on rows where this is true.
        /// </summary>
        public bool HasData { get; set; }
        /// <summary>
        /// Number of server packages that are missing or outdated on this machine; it stays 0 while
        /// no catalog is loaded.
        /// </summary>
        public int ServerMissing { get; set; }
    }
}
