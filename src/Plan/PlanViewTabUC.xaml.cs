/*
 * Drives the toolbar of a plan view tab: it builds drop-down menus for dimension kinds and
 * filled-region types, and it handles the grid and snap checkboxes, the step, offset and depth
 * boxes and the scale combo. Most user choices become a call to Send with a command name and a
 * value. Fields such as _dimKind, _frTy, _scale and the _last* strings keep the current choice, so
 * menus can mark the active entry and repeated commits are skipped. The _syncing flag mutes
 * handlers while code itself updates controls. The file also implements the quick-access,
 * undo/redo and view-command interfaces, and sizes the WebView2 viewer, swapping it for a still
 * image during a drag.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace GalvoFen.Plan
{
    public partial class PlanViewTabUC : UserControl, IEditorTabHeaderProvider, ILiveTab, IQuickAccessHost, ITabUndo, ITabViewCmds
    {
        /// <summary>Nút Dim: mở menu chọn kiểu kích thước / cao độ, toạ độ, kèm mục mở kiểu chú thích.</summary>
        private void BtnDim_Click(object sender, RoutedEventArgs e)
        {
            // The menu is rebuilt on every click, so the checked entry always reflects the current
            // _dimKind; it opens below BtDim.
            var menu = new ContextMenu
            {
                PlacementTarget = BtDim,
                Placement = PlacementMode.Bottom
            };
            // The shared menu style is applied only when the resource is found; otherwise the
            // default style stays.
            if (TryFindResource("BeltarixContextMenu") is Style cmStyle) menu.Style = cmStyle;
            // lastGroup starts at -1, so the first kind always gets a header with no separator
            // before it. For groups 0,0,1 the result is: header, two items, separator, header, one
            // item. If groups are not contiguous, their headers repeat.
            int lastGroup = -1;
            foreach (var k in DimKinds)
            {
                if (k.group != lastGroup)
                {
                    if (lastGroup >= 0) menu.Items.Add(MenuSep());
                    // Group 0 gets the size header; every other group number gets the
                    // elevation/coordinate header.
                    menu.Items.Add(MenuSep(k.group == 0 ? "KÍCH THƯỚC" : "CAO ĐỘ, TOẠ ĐỘ"));
                    lastGroup = k.group;
                }
                // These values are copied into locals, so each click handler captures its own
                // iteration's kind.
                string kind = k.kind;
                bool on = kind == _dimKind;
                var itm = new MenuItem
                {
                    Header = MenuHeader(k.label, k.key, on),
                    Icon = MenuIcon(k.tag, on),
                    ToolTip = null
                };
                itm.Click += (_, _) =>
                {
                    // This is the same sequence as RunQuick: update the local state and the
                    // toolbar, then Send.
                    _dimKind = kind; ShowDimKind(kind); HighlightTool("dim");
                    Send("dimKind", kind);
                };
                menu.Items.Add(itm);
            }
            menu.Items.Add(MenuSep());
            var before = new MenuItem
            {
                Header = MenuHeader("Kiểu chú thích (chữ, kích thước, tag, callout)...", ""),
                Icon = MenuIcon("PlanGeoAnnoTypes")
            };
            // Unlike BtnAnnoTypes_Click, this mapping has no "region" case, so the region tool
            // falls through to "dim" here.
            before.Click += (_, _) => Send("annoTypes",
                _tool == "tag" ? "tag" : _tool == "text" ? "text" : _tool == "callout" ? "co" : "dim");
            menu.Items.Add(before);
            // The menu is not attached to the button's ContextMenu property, so it is opened
            // explicitly.
            menu.IsOpen = true;
        }

        /// <summary>Mục truy cập nhanh cho nút tạo hoặc nút Dim (theo kiểu kích thước đang chọn).</summary>
        QuickAccessItem? IQuickAccessHost.QuickItemFor(Button b)
        {
            // Creation buttons are resolved first. A dim item is built only when that returns null
            // and the button is BtDim itself.
            var item = CreateQuickItem(b);
            if (item != null) return item;
            if (!ReferenceEquals(b, BtDim)) return null;
            // Only the DimKinds entry matching _dimKind produces an item; if none matches, the
            // loop ends and null is returned.
            foreach (var cur in DimKinds)
            {
                if (cur.kind != _dimKind) continue;
                string? geo = null;
                try
                {
                    // The icon geometry named by the kind's tag is serialized with invariant
                    // culture; a missing resource or any exception leaves Geo null.
                    if (TryFindResource(cur.tag) is System.Windows.Media.Geometry g)
                        geo = g.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                catch { geo = null; }
                return new QuickAccessItem
                {
                    Owner = Def.IsSheet ? "sheet" : "plan",
                    Button = nameof(BtDim),
                    Cmd = "dim:" + cur.kind,
                    Label = cur.kind == "ali" ? "Dim (DI)" : "Dim " + cur.Item2 + " (" + cur.key + ")",
                    Tip = cur.label + " (" + cur.key + ") ở mặt bằng, mặt cắt, chi tiết.",
                    Geo = geo
                };
            }
            return null;
        }

        bool IQuickAccessHost.RunQuick(string cmd)
        {
            // Create commands take priority; any command they accept counts as handled.
            if (cmd != null && RunCreateQuick(cmd)) return true;
            if (cmd == null || !cmd.StartsWith("dim:", StringComparison.Ordinal)) return false;
            // For example, "dim:ali" yields the kind "ali".
            var kind = cmd.Substring(4);
            // An unknown kind or a disabled BtDim still returns true: the "dim:" command counts as
            // handled, but nothing changes.
            if (!Array.Exists(DimKinds, d => d.kind == kind) || !BtDim.IsEnabled) return true;
            _dimKind = kind;
            ShowDimKind(kind);
            HighlightTool("dim");
            Send("dimKind", kind);
            return true;
        }

        /// <summary>Nút "Tag": gửi lệnh tag hàng loạt.</summary>
        private void BtnTagAll_Click(object sender, RoutedEventArgs e)
        {
            Send("tagAll", null);
        }

        /// <summary>Nút "Kiểu": mở kiểu chú thích của công cụ đang chọn.</summary>
        private void BtnAnnoTypes_Click(object sender, RoutedEventArgs e)
        {
            // Maps the active tool to an annotation-type category: tag, text, callout to "co",
            // region to "fr", and anything else to "dim".
            Send("annoTypes", _tool == "tag" ? "tag"
                : _tool == "text" ? "text"
                : _tool == "callout" ? "co"
                : _tool == "region" ? "fr"
                : "dim");
        }

        // ------------------------------------------------------------------ Vùng tô
        // Chưa có loại vùng tô → chọn công cụ ngay; có loại → menu, chọn một dòng thì vừa đổi kiểu vừa chọn công cụ vùng tô.
        private void BtnRegion_Click(object sender, RoutedEventArgs e)
        {
            // With no region types loaded, the region tool is selected directly and no menu is
            // shown.
            if (_frTypes.Count == 0)
            {
                HighlightTool("region");
                Send("tool", "region");
                return;
            }
            var menu = new ContextMenu
            {
                PlacementTarget = BtRegion,
                Placement = PlacementMode.Bottom
            };
            if (TryFindResource("BeltarixContextMenu") is Style cmStyle) menu.Style = cmStyle;
            menu.Items.Add(MenuSep("VÙNG TÔ (RG)"));
            foreach (var t in _frTypes)
            {
                // Locals are captured per iteration so each entry sends its own id.
                var id = t.id; var nm = t.name;
                bool on = id == _frTy;
                var itm = new MenuItem
                {
                    Header = MenuHeader(nm, "", on),
                    Icon = MenuIcon("PlanGeoRegion", on)
                };
                // Choosing an entry records _frTy and sends only "regionType"; no separate "tool"
                // command is sent from here.
                itm.Click += (_, _) => { _frTy = id; HighlightTool("region"); Send("regionType", id); };
                menu.Items.Add(itm);
            }
            menu.Items.Add(MenuSep());
            var before = new MenuItem
            {
                Header = MenuHeader("Kiểu vùng tô (mẫu, màu, nét bao)...", ""),
                Icon = MenuIcon("PlanGeoAnnoTypes")
            };
            before.Click += (_, _) => Send("annoTypes", "fr");
            menu.Items.Add(before);
            var share = new MenuItem
            {
                Header = MenuHeader("Thư viện mẫu hatch (Fill Patterns)...", ""),
                Icon = MenuIcon("PlanGeoPattern")
            };
            share.Click += (_, _) => Send("patterns", null);
            menu.Items.Add(share);
            menu.IsOpen = true;
        }

        // ---------------------------------------------------- Hoàn tác / làm lại

        /// <summary>Hoàn tác/Làm lại: chỉ bật khi không phải trang bản vẽ.</summary>
        bool ITabUndo.CanUndo => _ready && !Def.IsSheet && _canUndo;
        bool ITabUndo.CanRedo => _ready && !Def.IsSheet && _canRedo;
        /// <summary>
        /// ViewWord checks in order: sheet, then elevation-like non-callout, then section-like,
        /// then callout, else plan. A section-like callout is therefore worded as a section.
        /// </summary>
        string ITabUndo.UndoTip => "Hoàn tác nét phác, chú thích, thao tác trên " + ViewWord + " (Ctrl+Z).";
        string ITabUndo.RedoTip => "Làm lại (Ctrl+Y).";
        /// <summary>
        /// Undo and redo do not recheck CanUndo or CanRedo; they send unconditionally.
        /// </summary>
        void ITabUndo.Undo() => Send("undo", null);
        void ITabUndo.Redo() => Send("redo", null);

        /// <summary>Đọc mảng chuỗi theo khóa; phần tử không phải chuỗi thành chuỗi rỗng.</summary>
        private static List<string> Strs(System.Text.Json.JsonElement r, string k)
        {
            // A missing key or a non-array value gives an empty list. Non-string elements become
            // "", so the indices stay aligned with the source array.
            var list = new List<string>();
            if (r.TryGetProperty(k, out var a) && a.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var it in a.EnumerateArray())
                    list.Add(it.ValueKind == System.Text.Json.JsonValueKind.String ? it.GetString() ?? "" : "");
            return list;
        }

        /// <summary>Lịch sử cho menu của nút hoàn tác/làm lại: mục thứ k lùi/tiến k bước.</summary>
        IReadOnlyList<(string, Action)>? ITabUndo.History(bool undo)
        {
            // Returns null before the tab is ready or on a sheet, but an empty list when no
            // history names exist.
            if (!_ready || Def.IsSheet) return null;
            var names = undo ? _hu : _hr;
            var list = new List<(string, Action)>();
            if (names is not null)
                for (int k = 0; k < names.Count; k++)
                {
                    // n is copied per entry, so the first entry (k = 0) sends undoN/redoN with 1,
                    // and the third sends 3.
                    int n = k + 1;
                    list.Add((names[k], () => Send(undo ? "undoN" : "redoN", n)));
                }
            return list;
        }

        /// <summary>Lệnh xem của tab: làm mới và Dim.</summary>
        bool ITabViewCmds.CanRefresh => _ready;
        /// <summary>
        /// Dim additionally requires _shoreOn to be off and BtDim to be enabled.
        /// </summary>
        bool ITabViewCmds.CanDim => _ready && !Def.IsSheet && !_shoreOn && BtDim.IsEnabled;
        void ITabViewCmds.RunRefresh() => Send("refresh", null);
        /// <summary>
        /// This goes through RunQuick with "dim:ali", which sets the aligned kind and highlights
        /// the dim tool.
        /// </summary>
        void ITabViewCmds.RunDim() => ((IQuickAccessHost)this).RunQuick("dim:ali");

        /// <summary>Chữ dùng trong tóm lược hoàn tác theo loại: mặt bằng / mặt đứng / mặt cắt / chi tiết.</summary>
        private string ViewWord => Def.IsSheet ? "bản vẽ"
            : Def.IsElevationLike && !Def.IsCallout ? "mặt đứng"
            : Def.IsSectionLike ? "mặt cắt"
            : Def.IsCallout ? "chi tiết"
            : "mặt bằng";

        /// <summary>Nút bên: gửi lệnh "side".</summary>
        private void BtnSide_Click(object sender, RoutedEventArgs e)
        {
            Send("side", null);
        }

        /// <summary>Nút 📄: xuất PDF bản vẽ hiện tại.</summary>
        private async void BtnPdf_Click(object sender, RoutedEventArgs e)
        {
            // The handler is async void, so exceptions are caught here. A failure while logging is
            // also swallowed.
            try { await PlanViewService.ExportSheetPdfAsync(this); }
            catch (Exception ex) { try { App.WriteErrorLog(nameof(PlanViewTabUC) + "." + nameof(BtnPdf_Click), ex); } catch { } }
        }

        /// <summary>⧉ mở cửa sổ nổi qua <see cref="PlanViewService.FloatAsync"/>.</summary>
        private async void BtnFloat_Click(object sender, RoutedEventArgs e)
        {
            // Every exception from floating the tab is discarded.
            try { await PlanViewService.FloatAsync(this); }
            catch (Exception) { }
        }

        /// <summary>Nút lưới kiểu checkbox — bật/tắt lưới.</summary>
        private void CkGrid_Click(object sender, RoutedEventArgs e)
        {
            // While _syncing is set, the checkbox is being updated by code, and no "grid" command
            // is echoed back.
            if (_syncing) return;
            Send("grid", CkGrid.IsChecked == true);
        }

        /// <summary>Nút bắt lưới kiểu checkbox — bật/tắt bắt lưới.</summary>
        private void CkGridSnap_Click(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            Send("gridSnap", CkGridSnap.IsChecked == true);
        }

        /// <summary>Nút bắt góc kiểu checkbox — bật/tắt bắt góc khi vẽ.</summary>
        private void CkAng_Click(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            Send("angSnap", CkAng.IsChecked == true);
        }

        /// <summary>Nút lớp nền dưới kiểu checkbox — bật/tắt.</summary>
        private void CkUnder_Click(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            Send("under", CkUnder.IsChecked == true);
        }

        /// <summary>Enter ở ô bước/offset/độ sâu = áp dụng; nuốt phím để không kêu beep.</summary>
        private void Tb_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            // The key is marked handled before committing, so Enter does not go on to other
            // handlers.
            e.Handled = true;
            // Passing null event args makes the commit send with explicitApply true.
            if (sender == TbStep) TbStep_Commit(sender, null);
            else if (sender == TbOff) TbOff_Commit(sender, null);
            else if (sender == TbDepth) TbDepth_Commit(sender, null);
        }

        private void TbStep_Commit(object sender, KeyboardFocusChangedEventArgs? e)
        {
            var t = TbStep.Text.Trim();
            // Empty text or text equal to the last sent value is ignored. _lastStep is updated
            // before Send, so a second Enter does not resend. An Enter commit has e == null
            // (explicitApply true); a focus-loss commit does not.
            if (_syncing || t.Length == 0 || t == _lastStep) return;
            _lastStep = t;
            Send("gridStep", t, explicitApply: e == null);
        }

        private void TbOff_Commit(object sender, KeyboardFocusChangedEventArgs? e)
        {
            var t = TbOff.Text.Trim();
            if (_syncing || t.Length == 0 || t == _lastOff) return;
            _lastOff = t;
            Send("off", t, explicitApply: e == null);
        }

        private void TbDepth_Commit(object sender, KeyboardFocusChangedEventArgs? e)
        {
            var t = TbDepth.Text.Trim();
            if (_syncing || t.Length == 0 || t == _lastDepth) return;
            _lastDepth = t;
            Send("underDepth", t, explicitApply: e == null);
        }

        // --- Tỉ lệ: combo tỉ lệ chuẩn + "Tùy chỉnh..." ---

        private void FillScales()
        {
            // The custom entry is always added last, and ShowScale's insertion loop relies on that
            // position.
            CbScale.Items.Clear();
            foreach (var s in StdScales) CbScale.Items.Add(ScaleText(s));
            CbScale.Items.Add(CustomScaleItem);
        }

        private static string ScaleText(int s) => "1:" + s.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>"1:50", "50", "1/50" → 50 (trong khoảng 1..100000); <c>null</c> nếu không hiểu.</summary>
        private static int? ParseScale(string? s)
        {
            s = (s ?? "").Trim();
            // Only the first ':' or '/' splits the text into a prefix and a denominator.
            int slash = s.IndexOfAny(new[] { ':', '/' });
            if (slash >= 0)
            {
                var pre = s.Substring(0, slash).Trim();
                // The prefix must be empty or exactly "1": "2:50" is rejected, while ":50" and
                // "1/50" give 50.
                if (pre.Length > 0 && pre != "1") return null;
                s = s.Substring(slash + 1).Trim();
            }
            // Commas become dots for invariant parsing. For example, "1:12,5" parses as 12.5 and
            // then Math.Round (to-even) returns 12.
            s = s.Replace(',', '.');
            if (!double.TryParse(s, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var v)) return null;
            // Written as negated comparisons so that NaN also fails; the accepted range is 1 to
            // 100000.
            if (!(v >= 1) || !(v <= 100000)) return null;
            return (int)Math.Round(v);
        }

        /// <summary>Đồng bộ combo theo tỉ lệ hiện tại (bỏ qua khi người dùng đang sửa combo).</summary>
        private void ShowScale(int s)
        {
            _scale = s;
            // _scale is stored even when the combo is left alone because the user is editing it.
            if (CbScale.IsKeyboardFocusWithin || CbScale.IsDropDownOpen) return;
            var text = ScaleText(s);
            if (!CbScale.Items.Contains(text))
            {
                // Tỉ lệ lạ — chèn đúng vị trí giữa các mục, giữ mục Tùy chỉnh ở cuối.
                int k = 0;
                // The scan stops before the last item (the custom entry) and at the first item
                // that fails to parse or is at least s. For items 1:50, 1:100, custom and s = 75,
                // k becomes 1 and 1:75 goes between them.
                for (; k < CbScale.Items.Count - 1; k++)
                    if (ParseScale(CbScale.Items[k] as string) is not int v || v >= s) break;
                CbScale.Items.Insert(k, text);
            }
            // The previous flag value is restored rather than cleared, so an outer sync in
            // progress keeps suppressing handlers.
            bool was = _syncing;
            _syncing = true;
            try { CbScale.SelectedItem = text; CbScale.Text = text; }
            finally { _syncing = was; }
        }

        private void CommitScale(int? s)
        {
            // Unparsable input redisplays the current scale, or 100 when none is known yet.
            if (s is not int v) { ShowScale(_scale > 0 ? _scale : 100); return; }
            // An unchanged value only resyncs the combo, with no Send.
            if (v == _scale) { ShowScale(v); return; }
            _scale = v;
            Send("scale", v.ToString(System.Globalization.CultureInfo.InvariantCulture), explicitApply: true);
        }

        private void CbScale_DropDownClosed(object? sender, EventArgs e)
        {
            if (_syncing) return;
            if (CbScale.SelectedItem is not string sel) return;
            if (sel == CustomScaleItem)
            {
                // The dialog is prefilled with the current scale or 100. Cancel gives null, which
                // makes CommitScale restore the display.
                var dlg = new GalvoFen.Panels.SimpleTextInputDialog("Tỉ lệ tùy chỉnh", "Tỉ lệ 1:", (_scale > 0 ? _scale : 100).ToString(System.Globalization.CultureInfo.InvariantCulture))
                {
                    Owner = Window.GetWindow(this)
                };
                CommitScale(dlg.ShowDialog() == true ? ParseScale(dlg.InputText) : null);
            }
            else CommitScale(ParseScale(sel));
        }

        private void CbScale_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                if (!_syncing) CommitScale(ParseScale(CbScale.Text));
            }
            else if (e.Key == Key.Escape) { e.Handled = true; ShowScaleForce(); }
        }

        // Mất tiêu điểm khi danh sách còn mở thì chưa áp dụng; đóng hẳn mới áp dụng.
        private void CbScale_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Nothing is committed while the list is open or focus is still inside the combo.
            if (_syncing || CbScale.IsDropDownOpen || CbScale.IsKeyboardFocusWithin) return;
            var t = (CbScale.Text ?? "").Trim();
            // Returning to the custom entry or leaving the current scale's text unchanged sends
            // nothing.
            if (t == CustomScaleItem || t == ScaleText(_scale)) return; // về mục Tùy chỉnh hoặc chưa đổi — không gửi
            CommitScale(ParseScale(t));
        }

        /// <summary>Esc: trả chữ của combo về tỉ lệ đang dùng.</summary>
        private void ShowScaleForce()
        {
            bool was = _syncing; _syncing = true;
            try { CbScale.Text = ScaleText(_scale > 0 ? _scale : 100); } finally { _syncing = was; }
        }

        // --- Kích thước khung web ---

        /// <summary>Lần đầu áp kích thước ngay; các lần sau dồn qua đồng hồ <c>_sizeSettle</c>.</summary>
        private void WebHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The latest size is always stored, even before the viewer exists.
            _pendingSize = e.NewSize;
            if (_viewer == null) return;
            // The first size is applied at once. After that, every change restarts _sizeSettle, so
            // a burst of changes collapses into one timer run.
            if (!_sizedOnce) ApplyWebSize(_pendingSize);
            _sizeSettle.Stop();
            _sizeSettle.Start();
        }

        private void ApplyWebSize(Size s)
        {
            var w = _viewer;
            // Zero or negative sizes and closed tabs are ignored; _sizedOnce becomes true only
            // once a real size is applied.
            if (w == null || s.Width <= 0 || s.Height <= 0 || IsClosed) return;
            _sizedOnce = true;
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
            double dx = dpi.DpiScaleX > 0 ? dpi.DpiScaleX : 1.0;
            double dy = dpi.DpiScaleY > 0 ? dpi.DpiScaleY : 1.0;
            // For example, a width of 100.3 at scale 1.25 is 125.375 physical pixels, which rounds
            // to 125 and gives 100.0, so the viewer covers whole device pixels.
            double w1 = Math.Round(s.Width * dx) / dx; // làm tròn theo điểm ảnh vật lý
            double h1 = Math.Round(s.Height * dy) / dy;
            // The assignment is skipped when the rounded size already matches.
            if (w.Width == w1 && w.Height == h1) return;
            w.Width = w1;
            w.Height = h1;
        }

        /// <summary>Trước khi kéo: chụp khung hình hiện tại của WebView2, hiện ảnh chụp thay chỗ và ẩn WebView2.</summary>
        public async Task BeginDragSnapshotAsync()
        {
            var v = _viewer;
            // _dragSnap blocks a second capture while one is active.
            if (_dragSnap || IsClosed || v == null) return;
            _dragSnap = true;
            System.Windows.Media.Imaging.BitmapSource? snap = null;
            try
            {
                // The capture runs only when CoreWebView2 exists and the viewer has area;
                // otherwise no image is shown, but the viewer is still hidden.
                if (v.CoreWebView2 != null && v.ActualWidth > 0 && v.ActualHeight > 0)
                {
                    using var ms = new System.IO.MemoryStream();
                    await v.CoreWebView2.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, ms);
                    ms.Position = 0;
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole stream during EndInit, and Freeze makes the bitmap
                    // shareable, so the image remains valid after the using scope disposes the
                    // stream.
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                    bmp.Freeze();
                    snap = bmp;
                }
            }
            catch { }
            // After the await, EndDragSnapshot may have cleared _dragSnap or the viewer may have
            // been replaced; in either case the image is neither shown nor the viewer hidden.
            if (!_dragSnap || !ReferenceEquals(_viewer, v)) return;
            if (snap != null)
            {
                DragSnapshotImage.Source = snap;
                DragSnapshotImage.Visibility = Visibility.Visible;
            }
            // The viewer is hidden even when no snapshot could be taken.
            v.Visibility = Visibility.Hidden;
        }

        /// <summary>Kết thúc kéo: bỏ ảnh chụp và hiện lại WebView2.</summary>
        public void EndDragSnapshot()
        {
            // Without an active snapshot there is nothing to undo.
            if (!_dragSnap) return;
            _dragSnap = false;
            DragSnapshotImage.Visibility = Visibility.Collapsed;
            DragSnapshotImage.Source = null;
            // The viewer is made visible again only if the tab is open and still has a viewer.
            if (!IsClosed && _viewer != null) _viewer.Visibility = Visibility.Visible;
        }
    }
}
