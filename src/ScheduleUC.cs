/*
 * Hosts a schedule editor: a DataGrid whose columns are generated from a
 * QuantityScheduleDefinition, plus a header panel that is detached and exposed through
 * HeaderContent for the main tab. ScheduleUCVM holds the data, grouping, sorting, filtering and
 * saving, and this control reacts to its events by rebuilding unit headers, group styles and sort
 * glyphs on the dispatcher. Column moves and resizes are written back into the definition, and
 * debounced selections go to the model viewers as element ids. Dialogs for grouping, filters, norm
 * codes, recipes and estimate sync pass their results on. _colKeys maps each generated column to
 * its field key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen
{
    /// <summary>
    /// Schedule Editor host: toolbar + DataGrid.
    /// </summary>
    public partial class ScheduleUC : UserControl, IEditorTabHeaderProvider
    {
        /// <summary>Nhãn cho giai đoạn “trống” (không theo giai đoạn).</summary>
        public const string NoPhaseLabel = "Không theo giai đoạn";

        /// <summary>
        /// Set while SyncPhaseUi writes the combo boxes, so the SelectionChanged handlers ignore
        /// those programmatic changes instead of sending them back to the view model.
        /// </summary>
        bool _phaseUiSync;
        /// <summary>
        /// View model created from the definition in the constructor; it is the DataContext of both
        /// the control and the detached header panel.
        /// </summary>
        GalvoFen.Schedules.ScheduleUCVM _vm;
        /// <summary>
        /// Debounce timer for grid selection: each selection change restarts it, and only after 180
        /// ms without another change is the selection sent to the viewers.
        /// </summary>
        readonly System.Windows.Threading.DispatcherTimer _selTimer;

        // ═══════════ PHASE ═══════════

        /// <summary>Đồng bộ ComboBox giai đoạn/filter theo PhaseId render của schedule (qua PhaseView3D).</summary>
        /// <param name="reload">Nạp lại ItemsSource giai đoạn (lần đầu hoặc sau thao tác ở tab Phasing)</param>
        private void SyncPhaseUi(bool reload)
        {
            // Raised before any combo box is touched and cleared in finally, so even a failing
            // sync leaves the selection handlers active again.
            _phaseUiSync = true;
            try
            {
                // A null PhaseId is treated as the empty id, which is the no-phase entry;
                // cur.Length tells the two cases apart below.
                var cur = _vm.Definition.PhaseId ?? "";

                // The phase list is rebuilt on an explicit reload or on first use; otherwise the
                // existing ItemsSource is kept and only the selection is refreshed.
                if (reload || CbSchedPhase.ItemsSource == null)
                {
                    // The list returned here is edited in place before binding: its first entry
                    // becomes the no-phase row with the empty id, and a placeholder row is
                    // appended when the current id is missing. Example: with cur = "P7" absent
                    // from the list, a row with id "P7" is added so the selection still has a
                    // target.
                    var items = GalvoFen.Phasing.PhaseView3D.Instance.PhaseItems();
                    // Dòng đầu = "Không theo giai đoạn".
                    if (items.Count > 0) items[0] = new GalvoFen.Phasing.PhaseView3D.Item { Id = "", Label = NoPhaseLabel };
                    else items.Add(new GalvoFen.Phasing.PhaseView3D.Item { Id = "", Label = NoPhaseLabel });
                    // Giữ item id đã xoá để không mất lựa chọn hiện tại
                    if (cur.Length > 0 && !items.Exists(i => i.Id == cur))
                        items.Add(new GalvoFen.Phasing.PhaseView3D.Item { Id = cur, Label = "(giai đoạn đã xoá)" });
                    CbSchedPhase.ItemsSource = items;
                }
                // The filter list reloads under the same conditions as the phase list, but it
                // comes from the static FilterItems.
                if (reload || CbSchedPhaseFilter.ItemsSource == null)
                    CbSchedPhaseFilter.ItemsSource = GalvoFen.Phasing.PhaseView3D.FilterItems();

                // After a reload the list holds an entry for cur even when that phase was deleted,
                // so the current selection is not lost.
                CbSchedPhase.SelectedValue = cur;
                // Resolve theo Store (đủ cả filter built-in), không chỉ collection Instance
                CbSchedPhaseFilter.SelectedValue =
                    GalvoFen.Phasing.PhaseFilters.Get(GalvoFen.Phasing.PhaseService.Instance.Store, _vm.Definition.PhaseFilterId).Id;
                // Không có phase render thì filter không có nghĩa → vô hiệu hoá
                CbSchedPhaseFilter.IsEnabled = cur.Length > 0;
            }
            catch (Exception ex) { Debug.WriteLine("[ScheduleUC] [SyncPhaseUi] [FAIL]: " + ex.Message); }
            finally { _phaseUiSync = false; }
        }

        /// <summary>
        /// Opening the dropdown reloads the phase lists, so phases added or removed elsewhere
        /// appear before the user picks one.
        /// </summary>
        private void CbSchedPhase_DropDownOpened(object sender, EventArgs e) => SyncPhaseUi(reload: true);

        private void CbSchedPhase_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changes caused by SyncPhaseUi itself are ignored; otherwise setting SelectedValue
            // there would call SetPhase again.
            if (_phaseUiSync) return;
            try
            {
                // id "" = không theo giai đoạn
                _vm.SetPhase(CbSchedPhase.SelectedValue as string, CbSchedPhaseFilter.SelectedValue as string);
            }
            catch (Exception ex) { Debug.WriteLine("[ScheduleUC] [CbSchedPhase_SelectionChanged] [FAIL]: " + ex.Message); }
            // The resync runs even when SetPhase threw, so the combos show what the definition
            // actually holds and the filter combo is enabled or disabled for the new phase.
            SyncPhaseUi(reload: false);
        }

        private void CbSchedPhaseFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_phaseUiSync) return;
            // The render phase comes from the definition, not from the phase combo, so a filter
            // change never changes the chosen phase.
            var phaseId = _vm.Definition.PhaseId;
            if (string.IsNullOrEmpty(phaseId)) return;    // render vô hiệu hoá ⇒ filter bỏ qua
            try { _vm.SetPhase(phaseId, CbSchedPhaseFilter.SelectedValue as string); }
            catch (Exception ex) { Debug.WriteLine("[ScheduleUC] [CbSchedPhaseFilter_SelectionChanged] [FAIL]: " + ex.Message); }
        }

        /// <summary>
        /// Phần header (giai đoạn, filter, tìm kiếm, tổng, nút) hiển thị trên tab chính.
        /// </summary>
        public UIElement HeaderContent => HeaderHost;

        // Mapping DataGrid column → field key
        readonly Dictionary<DataGridColumn, string> _colKeys = new Dictionary<DataGridColumn, string>();
        /// <summary>
        /// Each column's header without sort glyphs. UpdateSortGlyphs builds the shown header from
        /// this value, so glyphs never pile up. RefreshUnitHeaders overwrites it for numeric
        /// fields.
        /// </summary>
        readonly Dictionary<DataGridColumn, object> _baseHeaders = new Dictionary<DataGridColumn, object>();

        /// <summary>
        /// Group field names last seen by BuildGroupStyle, joined with "|"; a difference forces a
        /// view refresh so the groups are recomputed.
        /// </summary>
        string _lastGroupSignature = "";

        /// <summary>
        /// The view model is created and set as DataContext before InitializeComponent, so bindings
        /// created while the XAML loads already see it.
        /// </summary>
        public ScheduleUC(GalvoFen.Schedules.QuantityScheduleDefinition definition)
        {
            _vm = new GalvoFen.Schedules.ScheduleUCVM(definition);
            DataContext = _vm;

            InitializeComponent();

            // Lấy ownership phần header khỏi node gốc của UC, rồi gửi lên tab chính (đổi → re-parent).
            (HeaderHost.Parent as Panel)?.Children.Remove(HeaderHost);
            // Once removed from the control's tree, the header no longer inherits the DataContext,
            // so the view model is assigned to it directly.
            HeaderHost.DataContext = _vm;  // TextBox tiêu đề bind qua DataContext

            // The phase combos are filled before any columns exist; a failure there is only logged
            // and construction continues.
            SyncPhaseUi(reload: true);

            // Columns are built once here; later unit header, group style and sort glyph updates
            // change these same column objects.
            BuildColumns(definition);

            // Each view-model event queues its UI work through BeginInvoke, so the grid is updated
            // on the dispatcher after the current work finishes rather than inside the event.
            _vm.DataLoaded += () => Dispatcher.BeginInvoke(new Action(() =>
            {
                // Unit headers are refreshed before sort glyphs because UpdateSortGlyphs builds
                // each header from the base header that RefreshUnitHeaders has just stored.
                RefreshUnitHeaders();
                BuildGroupStyle();    // header nhóm hiển thị tổng theo cột
                UpdateSortGlyphs();
            }));
            // A change in group or sort settings needs only the group style and the glyphs; column
            // unit headers stay as they are.
            _vm.ViewSettingsChanged += () => Dispatcher.BeginInvoke(new Action(() =>
            { BuildGroupStyle(); UpdateSortGlyphs(); }));
            // A change of the sum display text rebuilds the group style, because each group header
            // lists the active sums.
            _vm.PropertyChanged += (_, e) =>
            { if (e.PropertyName == nameof(GalvoFen.Schedules.ScheduleUCVM.SumByDisplayText)) Dispatcher.BeginInvoke(new Action(BuildGroupStyle)); };

            // Column reorders and mouse releases, which also end a column resize, save the column
            // state at Background priority, after the grid has applied the new DisplayIndex and
            // ActualWidth. A plain click saves an unchanged signature, which only calls
            // SaveSettings.
            ScheduleGrid.ColumnDisplayIndexChanged += (_, _) =>
                Dispatcher.BeginInvoke(new Action(SaveColumnState), System.Windows.Threading.DispatcherPriority.Background);
            ScheduleGrid.PreviewMouseLeftButtonUp += (_, _) =>
                Dispatcher.BeginInvoke(new Action(SaveColumnState), System.Windows.Threading.DispatcherPriority.Background);
            // The grid's built-in sort is replaced by a handler that sorts through the view model.
            ScheduleGrid.Sorting += ScheduleGrid_Sorting;

            _selTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
            // The timer is stopped first, so it cannot tick again while the async selection is
            // still running.
            _selTimer.Tick += async (_, _) => { _selTimer.Stop(); await SelectRowsInModelAsync(); };
            // Only SelectionChanged raised by the grid itself counts; the event bubbles, so
            // selection changes in nested selectors would otherwise restart the timer.
            ScheduleGrid.SelectionChanged += (_, e) => { if (e.OriginalSource == ScheduleGrid) { _selTimer.Stop(); _selTimer.Start(); } };
            // Cell selection restarts the same timer, so row and cell changes that occur within
            // 180 ms of each other collapse into one model selection.
            ScheduleGrid.SelectedCellsChanged += (_, _) => { _selTimer.Stop(); _selTimer.Start(); };

            // Ctrl+F focus ô tìm kiếm
            PreviewKeyDown += (_, e) =>
            {
                // Only Ctrl alone with F takes this path; marking the key handled stops the grid
                // from processing it as well.
                if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
                {
                    SearchBox.Focus();
                    SearchBox.SelectAll();
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// A binding in the recipe column reads a Definition property through the element named
        /// ucSchedule.
        /// </summary>
        public GalvoFen.Schedules.QuantityScheduleDefinition Definition => _vm.Definition;

        /// <summary>
        /// Collects the highlighted rows and turns their EntityLabel values into integer ids. Ids
        /// that PsetsDataService.IsBeltarixId accepts go to BeltarixModelService, and the rest go
        /// to the main window's viewer as IFC express ids. Errors are only logged.
        /// </summary>
        async Task SelectRowsInModelAsync()
        {
            try
            {
                // Gồm MỌI row đang highlight: ô, cả-dòng và whole-row (ItemsSource rows)
                var selectedRows = new HashSet<GalvoFen.Schedules.QuantityRow>();
                // Whole-row selection appears in SelectedItems and cell selection in
                // SelectedCells; the HashSet merges rows that show up in both.
                foreach (var obj in ScheduleGrid.SelectedItems)
                    if (obj is GalvoFen.Schedules.QuantityRow qr) selectedRows.Add(qr);
                foreach (var cell in ScheduleGrid.SelectedCells)
                    if (cell.Item is GalvoFen.Schedules.QuantityRow qr) selectedRows.Add(qr);

                // EntityLabel is parsed with the invariant culture. Non-integer labels map to -1
                // and are dropped, and the result is deduplicated and sorted. Example: labels
                // "12", "x", "12" and "5" give [5, 12].
                var expresses = selectedRows
                    .Select(r => int.TryParse(r.EntityLabel, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : -1)
                    .Where(v => v >= 0).Distinct().OrderBy(v => v).ToList();
                // When no selected row has a numeric label, neither viewer is called.
                if (expresses.Count == 0) return;

                // Tách 2 nhóm ID: ID Beltarix (Psets dbid) và còn lại = ExpressID của IFC.
                var beltarixDbIds = expresses.Where(PsetsDataService.IsBeltarixId).ToList();
                // Both lists use the same predicate, so each id ends up in exactly one of them.
                var ifcIds = expresses.Where(i => !PsetsDataService.IsBeltarixId(i)).ToList();

                if (beltarixDbIds.Count > 0)
                    await BeltarixModelService.Instance.SelectAsync(beltarixDbIds);

                // The IFC viewer call needs a main window instance and sends at most 20000 ids;
                // because the list is sorted, those are the lowest ones.
                if (ifcIds.Count > 0 && MainWindow.Instance is { } mw)
                    await mw.SendIdsToViewerPublic("highlightIds", ifcIds.Take(20000));
            }
            catch (Exception ex) { Debug.WriteLine("[ScheduleUC] [SelectRowsInModelAsync] [FAIL]: " + ex.Message); }
        }

        // ═══════════ REFRESH ═══════════

        /// <summary>Nạp lại dữ liệu schedule sau save/edit/scope thay đổi.</summary>
        public async Task RefreshAsync() => await _vm.LoadDataAsync();

        // ═══════════ COLUMNS ═══════════

        /// <summary>Lưu thứ tự + độ rộng cột vào Definition và persist.</summary>
        void SaveColumnState()
        {
            // The signature is taken before the definition is rewritten, so an actual change can
            // be detected afterwards.
            var before = ColumnStateSignature();
            // Columns are walked in on-screen order, so ColumnOrder records the user's arrangement
            // rather than the order in which the columns were added.
            var ordered = ScheduleGrid.Columns.OrderBy(c => c.DisplayIndex).ToList();
            _vm.Definition.ColumnOrder.Clear();
            foreach (var col in ordered)
            {
                // Columns without a key, such as the recipe preview column, are left out of
                // ColumnOrder.
                if (!_colKeys.TryGetValue(col, out var key)) continue;
                _vm.Definition.ColumnOrder.Add(key);
                // ActualWidth is truncated to whole pixels; a zero width keeps the width already
                // stored for that key.
                var w = (int)col.ActualWidth;
                if (w > 0) _vm.Definition.GetFormat(key).Width = w;
            }
            // A real change in order or widths triggers the view model's auto-save. Otherwise only
            // the settings are saved, as after a plain click.
            if (ColumnStateSignature() != before) _vm.RequestAutoSave();
            else _vm.SaveSettings();
        }

        /// <summary>
        /// Joins each ordered key with its stored width, using 0 when the key has no format entry.
        /// Example: order [Name, Level] with Name at 150 and no entry for Level gives
        /// "Name:150|Level:0".
        /// </summary>
        string ColumnStateSignature()
        {
            var def = _vm.Definition;
            return string.Join("|", def.ColumnOrder.Select(k =>
                k + ":" + (def.ColumnFormats.TryGetValue(k, out var f) ? f.Width : 0)));
        }

        /// <summary>Flush lưu chốt khi đóng tab.</summary>
        public void SaveBeforeClose()
        {
            // Settings are written first and any queued auto-save is then dropped, so closing the
            // tab leaves no pending save behind.
            _vm.SaveSettings();
            _vm.DiscardPendingSave();
        }

        /// <summary>
        /// Rebuilds every column from the definition. Keys prefixed fx_, cb_ and cp_ become
        /// formula, combine and custom parameter columns, and all other keys become field columns.
        /// A key naming a field that no longer exists adds nothing; for example, "fx_Area" looks up
        /// the formula field "Area".
        /// </summary>
        void BuildColumns(GalvoFen.Schedules.QuantityScheduleDefinition def)
        {
            ScheduleGrid.Columns.Clear();
            _colKeys.Clear();

            // A stored order wins. Without one, the default order lists plain columns, then
            // formula, combine and custom parameter fields.
            var order = def.ColumnOrder.Count > 0 ? def.ColumnOrder : BuildDefaultOrder(def);

            foreach (var col in order)
            {
                if (col.StartsWith("fx_"))
                    AddFormulaColumn(def, col.Substring(3));
                else if (col.StartsWith("cb_"))
                    AddCombineColumn(def, col.Substring(3));
                else if (col.StartsWith("cp_"))
                    AddCustomParamColumn(def, col.Substring(3));
                else
                    AddFieldColumn(def, col);
            }

            // Cột cuối giãn lấp nốt chỗ trống.
            if (ScheduleGrid.Columns.Count > 0)
                ScheduleGrid.Columns[ScheduleGrid.Columns.Count - 1].Width = new DataGridLength(1, DataGridLengthUnitType.Star);

            // Cột Định mức — cạnh cột cuối.
            AddRecipePreviewColumn(def);

            // Có cột custom param → cho edit inline, focus TextBox khi bắt đầu edit
            if (def.CustomParameters.Count > 0)
            {
                // The grid is editable only when custom parameters exist. All other columns set
                // IsReadOnly themselves, so only text custom parameter columns accept inline
                // edits.
                ScheduleGrid.IsReadOnly = false;
                // Entering edit mode focuses the editing TextBox and selects its text, so typing
                // replaces the value at once.
                ScheduleGrid.PreparingCellForEdit += (s, e) =>
                {
                    if (e.EditingElement is TextBox tb)
                    {
                        tb.Focus();
                        tb.SelectAll();
                    }
                };
            }
        }

        /// <summary>
        /// Prefixes each non-plain field with the same tags that BuildColumns splits on, so the
        /// default order round-trips through that switch.
        /// </summary>
        private static List<string> BuildDefaultOrder(GalvoFen.Schedules.QuantityScheduleDefinition def)
        {
            var result = new List<string>();
            result.AddRange(def.Columns);
            result.AddRange(def.FormulaFields.Select(f => "fx_" + f.Name));
            result.AddRange(def.CombineFields.Select(c => "cb_" + c.Name));
            result.AddRange(def.CustomParameters.Select(p => "cp_" + p.Name));
            return result;
        }

        /// <summary>
        /// Adds a read-only text column bound through RowCellConverter, with a width of 120 px when
        /// the format has none. The key is also set as SortMemberPath, while the Sorting handler
        /// sends actual sorting to the view model.
        /// </summary>
        void AddFieldColumn(GalvoFen.Schedules.QuantityScheduleDefinition def, string col)
        {
            var fmt = def.GetFormat(col);
            var column = new DataGridTextColumn
            {
                IsReadOnly = true,
                Header = GetDisplayName(col, fmt),
            };
            column.Binding = RowCellConverter.CreateBinding(col);
            column.SortMemberPath = col;
            column.Width = new DataGridLength(fmt.Width > 0 ? fmt.Width : 120, DataGridLengthUnitType.Pixel);
            column.ElementStyle = BuildCellStyle(fmt);
            ScheduleGrid.Columns.Add(column);
            // The key is recorded against the column object just added, so later lookups by column
            // find it.
            _colKeys[ScheduleGrid.Columns[ScheduleGrid.Columns.Count - 1]] = col;
        }

        /// <summary>
        /// Works like a field column, but the header falls back to the formula's own name instead
        /// of GetDisplayName, and an unknown name adds no column.
        /// </summary>
        void AddFormulaColumn(GalvoFen.Schedules.QuantityScheduleDefinition def, string name)
        {
            var field = def.FormulaFields.FirstOrDefault(f => f.Name == name);
            if (field == null) return;
            var col = "fx_" + name;
            var fmt = def.GetFormat(col);
            var column = new DataGridTextColumn
            {
                IsReadOnly = true,
                Header = string.IsNullOrWhiteSpace(fmt.DisplayName) ? field.Name : fmt.DisplayName,
            };
            column.Binding = RowCellConverter.CreateBinding(col);
            column.SortMemberPath = col;
            column.Width = new DataGridLength(fmt.Width > 0 ? fmt.Width : 120, DataGridLengthUnitType.Pixel);
            column.ElementStyle = BuildCellStyle(fmt);
            ScheduleGrid.Columns.Add(column);
            _colKeys[ScheduleGrid.Columns[ScheduleGrid.Columns.Count - 1]] = col;
        }

        /// <summary>
        /// Same pattern as the formula column, looked up among the combine fields.
        /// </summary>
        void AddCombineColumn(GalvoFen.Schedules.QuantityScheduleDefinition def, string name)
        {
            var field = def.CombineFields.FirstOrDefault(c => c.Name == name);
            if (field == null) return;
            var col = "cb_" + name;
            var fmt = def.GetFormat(col);
            var column = new DataGridTextColumn
            {
                IsReadOnly = true,
                Header = string.IsNullOrWhiteSpace(fmt.DisplayName) ? field.Name : fmt.DisplayName,
            };
            column.Binding = RowCellConverter.CreateBinding(col);
            column.SortMemberPath = col;
            column.Width = new DataGridLength(fmt.Width > 0 ? fmt.Width : 120, DataGridLengthUnitType.Pixel);
            column.ElementStyle = BuildCellStyle(fmt);
            ScheduleGrid.Columns.Add(column);
            _colKeys[ScheduleGrid.Columns[ScheduleGrid.Columns.Count - 1]] = col;
        }

        /// <summary>
        /// Dispatches on the parameter type: NormCode parameters get the picker column, every other
        /// type gets the editable text column.
        /// </summary>
        void AddCustomParamColumn(GalvoFen.Schedules.QuantityScheduleDefinition def, string name)
        {
            var param = def.CustomParameters.FirstOrDefault(p => p.Name == name);
            if (param == null) return;

            if (param.Type == GalvoFen.Schedules.CustomParameterType.NormCode)
            {
                AddCustomParamColumn_NormCode(def, param);
                return;
            }

            AddCustomParamColumn_Text(def, param);
        }

        /// <summary>
        /// Builds an editable column with a TextBlock template for display and a TextBox template
        /// for editing. On losing focus, the text reaches both the row, through the TwoWay binding,
        /// and the view model, through SetCustomParamValue. The default width is 150 px.
        /// </summary>
        void AddCustomParamColumn_Text(GalvoFen.Schedules.QuantityScheduleDefinition def, GalvoFen.Schedules.CustomParameter cp)
        {
            var name = cp.Name;
            var col = "cp_" + name;
            var fmt = def.GetFormat(col);
            var hdr = string.IsNullOrWhiteSpace(fmt.DisplayName) ? cp.Name : fmt.DisplayName;

            var column = new DataGridTemplateColumn
            {
                Header    = hdr,
                Width     = new DataGridLength(fmt.Width > 0 ? fmt.Width : 150, DataGridLengthUnitType.Pixel),
                CanUserSort = false,
            };

            // DataTemplate binding dưới dạng read-only TextBlock
            var cellTemplate = new System.Windows.DataTemplate();
            var fe = new FrameworkElementFactory(typeof(TextBlock));
            fe.SetBinding(TextBlock.TextProperty, RowCellConverter.CreateBinding(col));
            if (fmt.Bold)       fe.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            if (fmt.Italic)     fe.SetValue(TextBlock.FontStyleProperty, FontStyles.Italic);
            if (fmt.Underline)  fe.SetValue(TextBlock.TextDecorationsProperty, TextDecorations.Underline);
            // Any alignment other than "Center" or "Right", including null, renders left-aligned.
            fe.SetValue(TextBlock.TextAlignmentProperty, fmt.Alignment switch
            {
                "Center" => TextAlignment.Center,
                "Right"  => TextAlignment.Right,
                _        => TextAlignment.Left,
            });
            if (!string.IsNullOrEmpty(fmt.ForeColor))
            {
                // A color string that fails to parse is ignored, and the default foreground stays.
                try { fe.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(fmt.ForeColor))); }
                catch { }
            }
            fe.SetValue(TextBlock.PaddingProperty, new Thickness(6, 0, 6, 0));
            fe.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            cellTemplate.VisualTree = fe;
            column.CellTemplate = cellTemplate;

            // Cell editing = TextBox
            var editTemplate = new System.Windows.DataTemplate();
            var tb = new FrameworkElementFactory(typeof(TextBox));
            // The edit binding uses the row indexer path "[cp_name]" directly instead of
            // RowCellConverter, and it writes back only when the TextBox loses focus.
            tb.SetBinding(System.Windows.Controls.TextBox.TextProperty, new System.Windows.Data.Binding($"[{col}]")
            {
                Mode                = System.Windows.Data.BindingMode.TwoWay,
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus,
            });
            tb.SetValue(TextBox.BorderThicknessProperty, new Thickness(0));
            tb.SetValue(TextBox.BackgroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(60, 60, 60)));
            var fgB = new SolidColorBrush(System.Windows.Media.Color.FromRgb(212, 212, 212));
            if (!string.IsNullOrEmpty(fmt.ForeColor))
                try { fgB = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(fmt.ForeColor)); } catch { }
            tb.SetValue(TextBox.ForegroundProperty, fgB);
            if (fmt.Bold)   tb.SetValue(TextBox.FontWeightProperty, FontWeights.Bold);
            if (fmt.Italic) tb.SetValue(TextBox.FontStyleProperty, FontStyles.Italic);
            tb.SetValue(TextBox.TextAlignmentProperty, fmt.Alignment switch
            {
                "Center" => TextAlignment.Center,
                "Right"  => TextAlignment.Right,
                _        => TextAlignment.Left,
            });
            tb.SetValue(TextBox.PaddingProperty, new Thickness(4, 0, 4, 0));
            tb.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

            var cpName = cp.Name;   // capture cho lambda
            // On LostFocus the text is handed to the view model, keyed by the row's EntityLabel
            // and the parameter name captured above.
            tb.AddHandler(UIElement.LostFocusEvent, new RoutedEventHandler((s, _) =>
            {
                if (s is TextBox tx && tx.DataContext is GalvoFen.Schedules.QuantityRow row)
                    _vm.SetCustomParamValue(row.EntityLabel, cpName, tx.Text);
            }));

            editTemplate.VisualTree = tb;
            column.CellEditingTemplate = editTemplate;

            ScheduleGrid.Columns.Add(column);
            _colKeys[column] = col;
        }

        /// <summary>
        /// Builds a read-only column that shows the code in a monospaced font, with a tooltip from
        /// NormCodeToTooltipConverter. The value changes only through the picker opened by a
        /// double-click.
        /// </summary>
        void AddCustomParamColumn_NormCode(GalvoFen.Schedules.QuantityScheduleDefinition def, GalvoFen.Schedules.CustomParameter cp)
        {
            var name = cp.Name;
            var col = "cp_" + name;
            var fmt = def.GetFormat(col);
            var hdr = string.IsNullOrWhiteSpace(fmt.DisplayName) ? cp.Name : fmt.DisplayName;

            var column = new DataGridTemplateColumn
            {
                Header        = "🏷️ " + hdr,
                Width         = new DataGridLength(fmt.Width > 0 ? fmt.Width : 120, DataGridLengthUnitType.Pixel),
                CanUserSort   = false,
                IsReadOnly    = true,    // chỉ có picker, không edit inline
            };

            var cellTemplate = new System.Windows.DataTemplate();
            var fe = new FrameworkElementFactory(typeof(TextBlock));
            fe.SetBinding(TextBlock.TextProperty, RowCellConverter.CreateBinding(col));
            fe.SetValue(TextBlock.FontFamilyProperty, new System.Windows.Media.FontFamily("Consolas"));
            fe.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            fe.SetValue(TextBlock.PaddingProperty, new Thickness(6, 0, 6, 0));
            fe.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            fe.SetValue(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand);

            // Tooltip mã: converter lấy tên đầy đủ của mã định mức, hover lên cell để xem
            var tooltipBind = new System.Windows.Data.MultiBinding
            {
                Converter = new NormCodeToTooltipConverter(),
            };
            // The tooltip MultiBinding has the cell value as its only input.
            tooltipBind.Bindings.Add(RowCellConverter.CreateBinding(col));
            fe.SetBinding(FrameworkElement.ToolTipProperty, tooltipBind);
            if (!string.IsNullOrEmpty(fmt.ForeColor))
            {
                try { fe.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(fmt.ForeColor))); }
                catch { }
            }
            fe.SetValue(TextBlock.TextAlignmentProperty, fmt.Alignment switch
            {
                "Center" => TextAlignment.Center,
                "Right"  => TextAlignment.Right,
                _        => TextAlignment.Left,
            });

            // Double-click → mở picker dialog
            var paramName = cp.Name;  // capture cho lambda
            fe.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler((s, e) =>
            {
                // Only the second click of a double-click opens the picker; marking it handled
                // stops it from bubbling further to the grid.
                if (e.ClickCount != 2) return;
                e.Handled = true;
                if (s is TextBlock tb && tb.DataContext is GalvoFen.Schedules.QuantityRow row)
                    OpenNormPickerForRow(row, paramName);
            }));

            cellTemplate.VisualTree = fe;
            column.CellTemplate = cellTemplate;

            ScheduleGrid.Columns.Add(column);
            _colKeys[column] = col;
        }

        /// <summary>
        /// Mở NormPickerDialog cho cell được double-click. Nếu user chọn norm nào → set value
        /// vào custom param của row.
        /// </summary>
        void OpenNormPickerForRow(GalvoFen.Schedules.QuantityRow row, string paramName)
        {
            // A "-" in the cell is treated as no code, so the picker opens with an empty current
            // code.
            var col = "cp_" + paramName;
            var currentCode = row[col];
            if (currentCode == "-") currentCode = "";

            var dlg = new GalvoFen.Schedules.NormPickerDialog(currentCode)
            {
                Owner = Window.GetWindow(this),
            };
            // Nothing changes when the dialog is cancelled or closes without a selected norm.
            if (dlg.ShowDialog() == true && dlg.SelectedNorm != null)
            {
                var selected = dlg.SelectedNorm.Code;
                // The code goes to the view model and also into the row itself, and the view is
                // then refreshed so the cell shows it without reloading the data.
                _vm.SetCustomParamValue(row.EntityLabel, paramName, selected);
                row[col] = selected;
                try { ((System.Windows.Data.CollectionView)ScheduleGrid.Items).Refresh(); } catch { }
            }
        }

        // ═══════════ GROUP STYLE ═══════════

        // Màu nền sum bar theo level — nhạt dần, hợp pastel thiết kế app
        private static readonly System.Windows.Media.Color[] LevelBackgrounds =
        {
            System.Windows.Media.Color.FromRgb(0xDC, 0xE8, 0xF5), // level 0
            System.Windows.Media.Color.FromRgb(0xE7, 0xEF, 0xF8), // level 1
            System.Windows.Media.Color.FromRgb(0xF0, 0xF5, 0xFB), // level 2
            System.Windows.Media.Color.FromRgb(0xF5, 0xF8, 0xFC), // level 3
            System.Windows.Media.Color.FromRgb(0xF8, 0xFA, 0xFD), // level 4
            System.Windows.Media.Color.FromRgb(0xFA, 0xFB, 0xFE), // level 5+
        };
        /// <summary>
        /// Indexed by group level, like LevelBackgrounds; levels beyond the last entry reuse that
        /// entry.
        /// </summary>
        private static readonly System.Windows.Media.Color[] LevelAccents =
        {
            System.Windows.Media.Color.FromRgb(0x0F, 0x48, 0x7E), // dark blue (cấp 1)
            System.Windows.Media.Color.FromRgb(0x4E, 0xA5, 0xDB), // sky blue (cấp 2)
            System.Windows.Media.Color.FromRgb(0x2D, 0x7E, 0x33), // green
            System.Windows.Media.Color.FromRgb(0xFF, 0x45, 0x00), // orange
            System.Windows.Media.Color.FromRgb(0xC3, 0x18, 0x5A), // crimson
            System.Windows.Media.Color.FromRgb(0x54, 0x6E, 0x7A), // slate
        };

        /// <summary>
        /// Build GroupStyle cho mỗi level — header thành 1 hàng ngang:
        /// arrow ▶ + accent bar + label + name + count + "Field → Sum" cho mỗi sum active.
        /// </summary>
        void BuildGroupStyle()
        {
            // Rebuilds one GroupStyle per group level. When the group fields change, the
            // collection view is refreshed first so the groups are recomputed. The styles are then
            // recreated, and a level starts open when its index is below ExpandedDepth; with three
            // levels and ExpandedDepth 1, only level 0 opens.
            var levels = _vm.GroupLevels;
            // Only field names enter the signature, so reordering or replacing levels changes it,
            // while toggling sums does not.
            var signature = string.Join("|", levels.Select(l => l.Field));
            if (signature != _lastGroupSignature)
            {
                _lastGroupSignature = signature;
                try { ((System.Windows.Data.CollectionView)ScheduleGrid.Items).Refresh(); } catch { }
            }

            ScheduleGrid.GroupStyle.Clear();
            // With no group levels the styles stay cleared and the grid shows flat rows.
            if (levels.Count == 0) return;

            // Only checked sum fields appear in the headers; the list is fixed when the style is
            // built, so a change to it needs another BuildGroupStyle call.
            var active = _vm.SumFields.Where(f => f.IsChecked).ToList();
            var expandedDepth = _vm.ExpandedDepth;

            for (int i = 0; i < levels.Count; i++)
            {
                var fieldName = GalvoFen.Schedules.ScheduleViewSettings.GetFieldDisplayName(_vm.Definition, levels[i].Field);
                ScheduleGrid.GroupStyle.Add(BuildLevelGroupStyle(i, fieldName, active, i < expandedDepth));
            }
        }

        /// <summary>
        /// 1 GroupStyle per level. Header = 1 hàng pastel chứa: arrow, bar, label, name, count,
        /// + mỗi sum active "Field → Sum". ControlTemplate của GroupItem. Header là
        /// disclosure button full-width; ItemsPresenter (content) hide khi collapsed.
        /// </summary>
        static System.Windows.Controls.GroupStyle BuildLevelGroupStyle(int level, string fieldName,
            List<GalvoFen.Schedules.SumFieldItem> active, bool expanded)
        {
            var titleBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x0F, 0x48, 0x7E));
            // The background and accent are clamped to the last table entry, so level 7 uses index
            // 5 of both.
            var bgBrush = new SolidColorBrush(LevelBackgrounds[Math.Min(level, LevelBackgrounds.Length - 1)]);
            var accentBrush = new SolidColorBrush(LevelAccents[Math.Min(level, LevelAccents.Length - 1)]);
            var slate = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x51, 0x51, 0x51));
            var border = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD5, 0xDE, 0xE8));
            var sumBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2D, 0x7E, 0x33));
            var hoverBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xCF, 0xE0, 0xF2)); // xanh nhạt khi hover

            var headerBorder = new FrameworkElementFactory(typeof(System.Windows.Controls.Border), "HeaderBorder");
            headerBorder.SetValue(System.Windows.Controls.Border.BackgroundProperty, bgBrush);
            headerBorder.SetValue(System.Windows.Controls.Border.BorderBrushProperty, border);
            headerBorder.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1));
            // Top-level headers are a little taller than nested ones.
            headerBorder.SetValue(FrameworkElement.MinHeightProperty, level == 0 ? 30.0 : 27.0);
            // Left padding grows by 18 px per level to show nesting: level 0 gets 6 px and level 2
            // gets 42 px.
            headerBorder.SetValue(System.Windows.Controls.Border.PaddingProperty, new Thickness(6 + level * 18, 0, 6, 0));

            var headerStack = new FrameworkElementFactory(typeof(StackPanel));
            headerStack.SetValue(StackPanel.OrientationProperty, System.Windows.Controls.Orientation.Horizontal);
            headerStack.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            headerBorder.AppendChild(headerStack);

            // Arrow ▶ (xoay 90° khi expanded qua trigger IsChecked của ToggleButton bên dưới).
            var arrow = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path), "Arrow");
            // The path is a right-pointing triangle 5 wide and 9 high. The trigger below rotates
            // it 90° around the point (0.3, 0.5) of its box while the group is open.
            arrow.SetValue(System.Windows.Shapes.Path.DataProperty,
                System.Windows.Media.Geometry.Parse("M0,0 L5,4.5 L0,9 Z"));
            arrow.SetValue(System.Windows.Shapes.Shape.FillProperty, titleBrush);
            arrow.SetValue(FrameworkElement.WidthProperty, 9.0);
            arrow.SetValue(FrameworkElement.HeightProperty, 9.0);
            arrow.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            arrow.SetValue(FrameworkElement.RenderTransformOriginProperty, new System.Windows.Point(0.3, 0.5));
            arrow.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
            headerStack.AppendChild(arrow);

            // Bar dọc accent
            var bar = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            bar.SetValue(FrameworkElement.WidthProperty, 3.0);
            bar.SetValue(FrameworkElement.HeightProperty, 15.0);
            bar.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(1.5));
            bar.SetValue(System.Windows.Controls.Border.BackgroundProperty, accentBrush);
            bar.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
            headerStack.AppendChild(bar);

            // "Field:"
            var lblField = glm(slate, 11, margin: new Thickness(0, 0, 4, 0));
            lblField.SetValue(TextBlock.TextProperty, fieldName + ":");
            headerStack.AppendChild(lblField);

            // Value name bold
            var name = glm(titleBrush, level == 0 ? 12.5 : 12, bold: true);
            // Binds to the group's Name, the value that the rows in this group share.
            name.SetBinding(TextBlock.TextProperty, new Binding("Name"));
            headerStack.AppendChild(name);

            // "(N cấu kiện)"
            var count = glm(slate, 11, italic: true, margin: new Thickness(10, 0, 0, 0));
            // ItemCount is the group's row count, formatted with N0: group separators and no
            // decimals.
            count.SetBinding(TextBlock.TextProperty,
                new Binding("ItemCount") { StringFormat = "{0:N0} cấu kiện" });
            headerStack.AppendChild(count);

            // Mỗi sum active: "Field → Sum"
            foreach (var sv in active)
            {
                var sumField = glm(slate, 11, italic: true, margin: new Thickness(16, 0, 4, 0));
                sumField.SetValue(TextBlock.TextProperty, sv.DisplayName + ":");
                headerStack.AppendChild(sumField);

                var sumValue = glm(sumBrush, 11.5, bold: true);
                // The sum binds to the group's Items, and SingleFieldSumConverter reduces them for
                // the one field named in ConverterParameter.
                sumValue.SetBinding(TextBlock.TextProperty,
                    new Binding("Items")
                    {
                        Mode = BindingMode.OneWay,
                        Converter = new SingleFieldSumConverter(),
                        ConverterParameter = sv.FieldName,
                    });
                headerStack.AppendChild(sumValue);
            }

            // ControlTemplate cho ToggleButton (header) — tên "Arrow"/"HeaderBorder" để trigger resolve trong template.
            var toggleTemplate = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Primitives.ToggleButton))
            {
                VisualTree = headerBorder,
            };
            // The setters below target elements by the names given to the factories, "Arrow" and
            // "HeaderBorder"; renaming either breaks the rotation or the hover color.
            var arrowTrigger = new System.Windows.Trigger
            {
                Property = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                Value = true,
            };
            arrowTrigger.Setters.Add(new System.Windows.Setter(
                FrameworkElement.RenderTransformProperty,
                new System.Windows.Media.RotateTransform(90), "Arrow"));
            toggleTemplate.Triggers.Add(arrowTrigger);

            var hoverTrigger = new System.Windows.Trigger
            {
                Property = System.Windows.UIElement.IsMouseOverProperty,
                Value = true,
            };
            hoverTrigger.Setters.Add(new System.Windows.Setter(
                System.Windows.Controls.Border.BackgroundProperty,
                hoverBrush, "HeaderBorder"));
            toggleTemplate.Triggers.Add(hoverTrigger);

            // Nút mở/thu gọn full-width = header.
            var toggle = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.ToggleButton), "PART_Header");
            // The initial open state comes from the expanded flag. After that the user toggles it,
            // and the flag applies again only when the style is rebuilt.
            toggle.SetValue(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, expanded);
            // The toggle is not focusable, so clicking a group header does not take keyboard focus
            // away from the grid.
            toggle.SetValue(UIElement.FocusableProperty, false);
            toggle.SetValue(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand);
            toggle.SetValue(System.Windows.Controls.Control.TemplateProperty, toggleTemplate);
            toggle.SetValue(FrameworkElement.ToolTipProperty, "Bấm để mở / thu gọn nhóm");

            // Content (child items) chỉ hiện khi header đang mở (IsChecked).
            var presenter = new FrameworkElementFactory(typeof(ItemsPresenter));
            // Child rows show only while the toggle named PART_Header is checked;
            // BooleanToVisibilityConverter maps false to Collapsed, so closed groups take no
            // space.
            presenter.SetBinding(
                UIElement.VisibilityProperty,
                new Binding("IsChecked")
                {
                    ElementName = "PART_Header",
                    Converter = new System.Windows.Controls.BooleanToVisibilityConverter(),
                });

            // The GroupItem's whole template is the toggle header stacked above its children.
            var groupVisualTree = new FrameworkElementFactory(typeof(StackPanel));
            groupVisualTree.AppendChild(toggle);
            groupVisualTree.AppendChild(presenter);

            var groupTemplate = new ControlTemplate(typeof(System.Windows.Controls.GroupItem))
            {
                VisualTree = groupVisualTree,
            };

            // The container style replaces the GroupItem template outright and zeroes its margin.
            return new System.Windows.Controls.GroupStyle
            {
                ContainerStyle = new System.Windows.Style(typeof(System.Windows.Controls.GroupItem))
                {
                    Setters =
                    {
                        new System.Windows.Setter(FrameworkElement.MarginProperty, new Thickness(0)),
                        new System.Windows.Setter(System.Windows.Controls.Control.TemplateProperty, groupTemplate),
                    },
                },
            };
        }

        /// <summary>
        /// Creates a vertically centered TextBlock factory with the given color, size and margin;
        /// "bold" applies SemiBold rather than Bold.
        /// </summary>
        internal static FrameworkElementFactory glm(System.Windows.Media.Brush fg, double size,
            bool bold = false, bool italic = false, Thickness margin = default)
        {
            var t = new FrameworkElementFactory(typeof(TextBlock));
            t.SetValue(TextBlock.ForegroundProperty, fg);
            t.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            t.SetValue(TextBlock.FontSizeProperty, size);
            t.SetValue(FrameworkElement.MarginProperty, margin);
            if (bold) t.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            if (italic) t.SetValue(TextBlock.FontStyleProperty, FontStyles.Italic);
            return t;
        }

        // ═══════════ SORTING ═══════════

        private void ScheduleGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // The event is always marked handled, so the grid never applies its own sort; columns
            // without a key then do nothing at all.
            e.Handled = true;
            if (!_colKeys.TryGetValue(e.Column, out var key)) return;
            // Any open edit is committed before the sort rebuilds the items.
            CommitGridEdit();
            _vm.SortByColumn(key);   // sort theo cột được click
        }

        /// <summary>
        /// Chốt cell/hàng đang edit trước khi thao tác toolbar — tránh DataGrid commit ngược
        /// vào nguồn Data sau khi Items đã rebuild (khi nhập ô rồi bấm Lọc).
        /// </summary>
        private void CommitGridEdit()
        {
            // Failures while committing are swallowed, so the toolbar action still goes ahead.
            try { ScheduleGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true); } catch { }
        }

        /// <summary>
        /// Only numeric fields get headers from the view model. They also replace the stored base
        /// header, so later sort glyphs are appended to the new text.
        /// </summary>
        void RefreshUnitHeaders()
        {
            foreach (var (col, key) in _colKeys)
            {
                if (!GalvoFen.Schedules.QtoCommonFields.IsNumericField(key)) continue;
                var header = _vm.GetColumnHeader(key);
                _baseHeaders[col] = header;
                col.Header = header;
            }
        }

        /// <summary>Thêm chỉ báo thứ tự sort (▲/▼ + số cấp) vào tiêu đề cột sort.</summary>
        void UpdateSortGlyphs()
        {
            // For each keyed column, finds its position among the sort levels and appends ▲ or ▼,
            // plus the 1-based level number when more than one level exists. Example: levels
            // [Level asc, Area desc] make the Area header "Area ▼2"; a single level shows only the
            // arrow.
            var levels = _vm.SortLevels;
            foreach (var col in ScheduleGrid.Columns)
            {
                if (!_colKeys.TryGetValue(col, out var key)) continue;
                // A column seen for the first time stores its current header as its base, so
                // glyphs are never added on top of earlier glyphs.
                if (!_baseHeaders.TryGetValue(col, out var baseHeader))
                    _baseHeaders[col] = baseHeader = col.Header;

                var idx = -1;
                for (var i = 0; i < levels.Count; i++)
                    if (levels[i].Field == key) { idx = i; break; }
                // Columns in no sort level go back to their base header, which clears any earlier
                // glyph.
                if (idx < 0) { col.Header = baseHeader; continue; }

                var glyph = levels[idx].Descending ? " ▼" : " ▲";
                var num = levels.Count > 1 ? (idx + 1).ToString() : "";
                col.Header = $"{baseHeader}{glyph}{num}";
            }
        }

        /// <summary>
        /// Opens the group and sort dialog with the current levels and the effective itemize and
        /// grand total flags.
        /// </summary>
        private void BtnGroupSort_Click(object sender, RoutedEventArgs e)
        {
            CommitGridEdit();
            var options = GalvoFen.Schedules.ScheduleViewSettings.BuildFieldOptions(_vm.Definition, true);
            var dlg = new GalvoFen.Schedules.ScheduleGroupSortDialog(
                options, _vm.GroupLevels, _vm.SortLevels, _vm.Definition.ItemizeEff, _vm.Definition.GrandTotalsEff)
            {
                Owner = Window.GetWindow(this),
            };
            if (dlg.ShowDialog() != true) return;
            // The flags are written to the definition before ApplyGroupSort, so that call already
            // sees them.
            _vm.Definition.Itemize = dlg.ResultItemize;
            _vm.Definition.GrandTotals = dlg.ResultTotals;
            _vm.ApplyGroupSort(dlg.ResultGroups, dlg.ResultSorts);
        }

        /// <summary>
        /// The dialog gets a copy of the current filter and a callback that fetches up to 300
        /// distinct values of a field. Rules are applied only when it returns OK with a result.
        /// </summary>
        private void BtnFilter_Click(object sender, RoutedEventArgs e)
        {
            CommitGridEdit();
            var options = GalvoFen.Schedules.ScheduleViewSettings.BuildFieldOptions(_vm.Definition, true);
            var dlg = new GalvoFen.Schedules.ScheduleFilterDialog(
                _vm.Definition, options, _vm.GetFilterCopy(),
                field => _vm.GetDistinctValues(field, 300))
            {
                Owner = Window.GetWindow(this),
            };
            if (dlg.ShowDialog() != true || dlg.Result == null) return;
            _vm.ApplyFilterRules(dlg.Result);
        }

        /// <summary>ComboBox tổng — chọn xong reset hiển thị về placeholder.</summary>
        private void CbbSum_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the selection raises SelectionChanged again, but SelectedItem is then null
            // and the check stops there.
            if (sender is ComboBox cb && cb.SelectedItem != null)
                cb.SelectedItem = null;
        }

        // ═══════════ HELPERS ═══════════

        static string GetDisplayName(string col, GalvoFen.Schedules.ColumnFormat fmt)
        {
            // A display name set in the format always wins. Otherwise a few known keys get fixed
            // labels, the "Prop_" and "Qty_" prefixes are cut ("Qty_NetVolume" becomes
            // "NetVolume"), and any other key shows as is.
            if (!string.IsNullOrWhiteSpace(fmt.DisplayName)) return fmt.DisplayName;
            return col switch
            {
                "EntityLabel" => "ID",
                "Name"        => "Name",
                "Description" => "Desc",
                "ExpressType" => "IFC Type",
                "Level"       => "Level",
                "Material"    => "Material",
                _ when col.StartsWith("Prop_") => col.Substring(5),
                _ when col.StartsWith("Qty_")  => col.Substring(4),
                _ => col,
            };
        }

        /// <summary>
        /// Builds the TextBlock style for read-only text cells from the column format. It covers
        /// alignment, bold, italic, underline and padding, plus a foreground that falls back to a
        /// fixed dark color when ForeColor is empty or fails to parse.
        /// </summary>
        static Style BuildCellStyle(GalvoFen.Schedules.ColumnFormat fmt)
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, fmt.Alignment switch
            {
                "Center" => TextAlignment.Center,
                "Right"  => TextAlignment.Right,
                _        => TextAlignment.Left,
            }));
            if (fmt.Bold)
                style.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.Bold));
            if (fmt.Italic)
                style.Setters.Add(new Setter(TextBlock.FontStyleProperty, FontStyles.Italic));
            if (fmt.Underline)
                style.Setters.Add(new Setter(TextBlock.TextDecorationsProperty, TextDecorations.Underline));
            style.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(2, 0, 2, 0)));
            style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));

            // Màu chữ theo format cột
            var fg = System.Windows.Media.Color.FromRgb(0x1E, 0x2A, 0x36);
            if (!string.IsNullOrEmpty(fmt.ForeColor))
                try { fg = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(fmt.ForeColor); } catch { }
            style.Setters.Add(new Setter(TextBlock.ForegroundProperty, new SolidColorBrush(fg)));

            // White text khi row selected (highlight blue từ DataGridRow style)
            var selectedTrigger = new DataTrigger
            {
                Binding = new Binding("IsSelected")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGridRow), 1),
                },
                Value = true,
            };
            // Trigger setters take precedence over style setters, so selected rows show white text
            // even when the column has a custom color.
            selectedTrigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, new SolidColorBrush(System.Windows.Media.Colors.White)));
            style.Triggers.Add(selectedTrigger);

            return style;
        }

        // ═══════════ ĐỊNH MỨC PREVIEW ═══════════

        /// <summary>Cột cuối cùng hiển thị định mức của cấu kiện — bấm vào để mở dialog định mức của cấu kiện đó.</summary>
        void AddRecipePreviewColumn(GalvoFen.Schedules.QuantityScheduleDefinition def)
        {
            // A fixed 200 px column with no entry in _colKeys, so it is neither stored in the
            // column order nor sortable. It is added after the star width has already gone to the
            // previous last column.
            var column = new DataGridTemplateColumn
            {
                Header = "✨ Định mức",
                Width = new DataGridLength(200, DataGridLengthUnitType.Pixel),
                CanUserSort = false,
                IsReadOnly = true,
            };

            var cellTemplate = new System.Windows.DataTemplate();
            var fe = new FrameworkElementFactory(typeof(StackPanel));
            fe.SetValue(StackPanel.OrientationProperty, System.Windows.Controls.Orientation.Horizontal);
            fe.SetValue(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand);
            fe.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 6, 0));
            fe.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            fe.SetValue(Panel.BackgroundProperty, System.Windows.Media.Brushes.Transparent);

            // MultiBinding: row + Definition (live lấy current recipe set, không cần Tag update)
            var mb = new System.Windows.Data.MultiBinding
            {
                Converter = new RecipeSummaryConverter(),
                Mode = BindingMode.OneWay,
            };
            mb.Bindings.Add(new Binding(".") { Mode = BindingMode.OneWay });
            // The MultiBinding feeds the row and the control's Definition to
            // RecipeSummaryConverter and stores the result in the panel's Tag. Dialogs that edit
            // recipes refresh the items view afterwards, so these cells are rebuilt.
            mb.Bindings.Add(new Binding("Definition") { ElementName = "ucSchedule", Mode = BindingMode.OneWay });
            fe.SetBinding(FrameworkElement.TagProperty, mb);
            // The tooltip reads Tooltip from the same Tag through RelativeSource Self.
            fe.SetBinding(FrameworkElement.ToolTipProperty, new Binding("Tag.Tooltip") { RelativeSource = RelativeSource.Self });

            // Indicator icon
            var indicator = new FrameworkElementFactory(typeof(TextBlock));
            // Each child finds the outer panel as its nearest StackPanel ancestor and reads
            // Indicator, DisplayText or Foreground from that panel's Tag.
            indicator.SetBinding(TextBlock.TextProperty, new Binding("Tag.Indicator")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(StackPanel) },
            });
            indicator.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
            indicator.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            fe.AppendChild(indicator);

            // Display text
            var txt = new FrameworkElementFactory(typeof(TextBlock));
            txt.SetBinding(TextBlock.TextProperty, new Binding("Tag.DisplayText")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(StackPanel) },
            });
            txt.SetBinding(TextBlock.ForegroundProperty, new Binding("Tag.Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(StackPanel) },
            });
            txt.SetValue(TextBlock.FontFamilyProperty, new System.Windows.Media.FontFamily("Consolas"));
            txt.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            txt.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // Long summaries are cut with an ellipsis so the fixed-width column keeps one line.
            txt.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            fe.AppendChild(txt);

            // Click handler on outer StackPanel → mở dialog focus row
            fe.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler((s, e) =>
            {
                // Only clicks on a data row open the dialog, and the event is handled so the grid
                // does not process it as well.
                if (s is StackPanel sp && sp.DataContext is GalvoFen.Schedules.QuantityRow row)
                {
                    e.Handled = true;
                    OpenRecipesDialogForRow(row);
                }
            }));

            cellTemplate.VisualTree = fe;
            column.CellTemplate = cellTemplate;
            ScheduleGrid.Columns.Add(column);
        }

        /// <summary>
        /// Opens the recipes dialog scoped to the row's group key from
        /// ScheduleViewSettings.GetGroupKey. On OK the definition is saved through ScheduleService,
        /// with a warning on failure, and the view is refreshed either way.
        /// </summary>
        void OpenRecipesDialogForRow(GalvoFen.Schedules.QuantityRow row)
        {
            if (_vm == null) return;
            var groupKey = GalvoFen.Schedules.ScheduleViewSettings.GetGroupKey(_vm.Definition, row);
            var dlg = new GalvoFen.Schedules.NormRecipesDialog(_vm, groupKey)
            {
                Owner = Window.GetWindow(this),
            };
            if (dlg.ShowDialog() == true)
            {
                // Lưu recipes vào schedule
                try { ScheduleService.Instance.Update(_vm.Definition); }
                catch (Exception ex)
                {
                    BTMessage.Show("Không lưu được recipes vào schedule.\n" + ex.Message,
                        "Định mức", MessageButtons.OK, MessageInfo.Warning);
                }
                // Refresh grid để cell Định mức update label mới
                try { ((System.Windows.Data.CollectionView)ScheduleGrid.Items).Refresh(); } catch { }
            }
        }

        /// <summary>
        /// Same flow as the per-row dialog, but without a group key, so the dialog opens for the
        /// whole schedule.
        /// </summary>
        private void BtnRecipes_Click(object sender, RoutedEventArgs e)
        {
            if (_vm == null) return;
            var dlg = new GalvoFen.Schedules.NormRecipesDialog(_vm) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true)
            {
                try { ScheduleService.Instance.Update(_vm.Definition); }
                catch (Exception ex)
                {
                    BTMessage.Show("Không lưu được recipes vào schedule.\n" + ex.Message,
                        "Định mức", MessageButtons.OK, MessageInfo.Warning);
                }
                // Refresh cột Định mức
                try { ((System.Windows.Data.CollectionView)ScheduleGrid.Items).Refresh(); } catch { }
            }
        }

        // ═══════════ SYNC TO BIM5D PLAN ═══════════

        private void BtnSync_Click(object sender, RoutedEventArgs e)
        {
            // Syncing to the active estimate project goes through steps, any of which can stop it:
            // an active project with an active version, a successful BuildPlan with at least one
            // operation, and a preview dialog returning OK with a result. Only then is the hub
            // notified and a summary shown.
            if (_vm == null) return;
            var hub = Bim5dIntegrationHub.Instance;
            var proj = hub.ActiveEstimateProject;
            if (proj == null)
            {
                BTMessage.Show(
                    "Chưa có Estimate project đang active.\n" +
                    "Hãy mở Estimate (tab Dự toán) trước khi sync.",
                    "Sync to Estimate",
                    MessageButtons.OK, MessageInfo.Information);
                return;
            }
            if (proj.ActiveVersion == null)
            {
                BTMessage.Show(
                    "Estimate project chưa có ActiveVersion.",
                    "Sync to Estimate",
                    MessageButtons.OK, MessageInfo.Warning);
                return;
            }

            GalvoFen.Schedules.SyncPlan plan;
            try
            {
                // An error while building the plan is shown together with the exception and ends
                // the sync before any dialog opens.
                plan = GalvoFen.Schedules.QtoSyncService.Instance.BuildPlan(_vm, proj);
            }
            catch (Exception ex)
            {
                BTMessage.ShowError("Lỗi build sync plan:\n" + ex.Message, ex, "Sync to Estimate");
                return;
            }

            if (plan.Operations.Count == 0)
            {
                BTMessage.Show(
                    "Không có operation nào để sync.\n" +
                    "Schedule có recipes chưa? Rows có data chưa?",
                    "Sync to Estimate",
                    MessageButtons.OK, MessageInfo.Information);
                return;
            }

            var dlg = new GalvoFen.Schedules.SyncPreviewDialog(plan, proj)
            {
                Owner = Window.GetWindow(this),
            };
            var ok = dlg.ShowDialog();
            // A null dialog result, as when the window is closed, counts as cancel.
            if (!ok.GetValueOrDefault()) return;

            var result = dlg.Result;
            if (result == null) return;

            // Báo hub để module Estimate tính lại chi phí.
            try { hub.NotifyCostsRecomputed(); } catch { /* best effort */ }

            // Show final summary
            var summary = $"Sync hoàn tất:\n\n" +
                          $"  Tạo MỚI: {result.Created} items\n" +
                          $"  UPDATE: {result.Updated} items\n" +
                          $"  SKIP: {result.Skipped} items";
            // At most five error messages are listed, and the icon is Success only when the result
            // reports success.
            if (result.Failed > 0)
                summary += $"\n  LỖI: {result.Failed}\n\n" + string.Join("\n", result.Errors.Take(5));

            BTMessage.Show(summary, "Sync to Estimate",
                MessageButtons.OK,
                result.Success ? MessageInfo.Success : MessageInfo.Warning);
        }
    }
}
