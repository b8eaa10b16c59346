/*
 * Builds the Site category of the plan's Create bar and keeps the per-view phase bar and the
 * contextual Format group in step with shared data. Each site command's submenu is built from the
 * open project's library items, types or utility kinds, and its entries start a SiteCreate
 * placement or drawing task whose failure reason is passed back through SiteWhy. Page results
 * carrying a "ctx" object are stored and rendered into the Format group, shrinking it to text when
 * the ribbon is too narrow. The phase combos read and write per-view settings, guarded by
 * _phaseBarSync while they are refilled, and ApplyViewPhaseAsync pushes the effective phase either
 * into an embedded live 3D view or into the borrowed 3D View.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using GalvoFen.Anim4D;
using GalvoFen.Views;

namespace GalvoFen.Plan
{
    public partial class PlanViewTabUC
    {
        // ============================================================================
        // SITE create: the site layout category of the Create bar (same data as the
        // Site button of the 3D View). Each command lists its library items or types.
        // ============================================================================

        static CreateCat SiteCreateCat() => new CreateCat("site", "Site", "BỐ TRÍ MẶT BẰNG THI CÔNG",
            "Bố trí mặt bằng thi công ngay trên mặt bằng (chung dữ liệu với nút Site ở 3D View): thiết bị, cây, hàng rào, cổng, đường, điện nước, bảng LED, chữ 3D. Bấm để chọn lệnh.",
            "GeoArea", new[]
            {
                new CreateCmd("comp", "Thiết bị, lán trại (Component)", "Component",
                    "Đặt 1 mục thư viện (máy thi công, văn phòng, lán trại, kho bãi...): chọn mục rồi bấm vị trí trên mặt bằng. Space xoay 90°, R xoay theo bước góc, giữ Shift khi bấm để đặt tiếp, Esc để thôi.",
                    "GeoPin", null, null, null, PlanLike, false, true,
                    _ => SiteLibSubs(false, SiteCreate.PlaceLibAsync), false, false, false),
                new CreateCmd("along", "Rải theo tuyến (Array Along Path)", "Array",
                    "Rải 1 mục thư viện nối nhau dọc tuyến (hàng rào tôn, rào chắn, dãy container...): chọn mục, vẽ nét rồi Hoàn thành để xem trước, bấm Đặt. Khe, lệch, xoay đổi ở thanh tuỳ chọn.",
                    "PlanGeoSiteArray", null, null, null, PlanLike, false, true,
                    _ => SiteLibSubs(false, SiteCreate.PlaceAlongAsync), true, false, false),
                new CreateCmd("people", "Người, an ninh, điện (People)", "People",
                    "Đặt người, camera giám sát, kim thu sét, tủ điện theo mẫu mặc định: bấm vị trí trên mặt bằng. Thông số sửa sau khi đặt ở cửa sổ Bố trí mặt bằng, tab Người, an ninh, điện.",
                    "PlanGeoSitePerson", null, null, null, PlanLike, false, true,
                    _ => SitePeopleSubs(), true, false, false),
                new CreateCmd("tree", "Cây xanh (Tree)", "Tree",
                    "Trồng từng cây: chọn loài rồi bấm liên tục trên mặt bằng, mỗi cây tự đổi góc, cao thấp. Đổi loài ở thanh tuỳ chọn. Esc để thôi.",
                    "PlanGeoSiteTree", null, null, null, PlanLike, true, true,
                    _ => SiteLibSubs(true, SiteCreate.PlantAsync), false, false, false),
                new CreateCmd("trow", "Hàng cây (Tree Row)", "Tree Row",
                    "Trồng cây theo hàng: chọn loài, vẽ nét dọc hàng rồi Hoàn thành để xem trước, bấm Trồng. Khoảng cách, hàng đôi, so le đổi ở thanh tuỳ chọn.",
                    "PlanGeoSiteTreeRow", null, null, null, PlanLike, false, true,
                    _ => SiteLibSubs(true, SiteCreate.PlantRowAsync), true, false, false),
                new CreateCmd("tarea", "Vùng cây (Tree Area)", "Tree Area",
                    "Trồng cây rải trong vùng: chọn loài, vẽ vòng khép kín rồi Hoàn thành để xem trước, bấm Trồng. Khoảng cách, kiểu rải, số cây tối đa đổi ở thanh tuỳ chọn.",
                    "PlanGeoSiteTreeArea", null, null, null, PlanLike, false, true,
                    _ => SiteLibSubs(true, SiteCreate.PlantAreaAsync), true, false, false),
                new CreateCmd("fence", "Hàng rào (Fence)", "Fence",
                    "Vẽ tuyến hàng rào theo loại: vẽ nét phác (Line, Rectangle, Arc, Pick Lines) rồi Hoàn thành, trụ tự chia nhịp. Đổi loại ở thanh tuỳ chọn khi đang vẽ, vẽ xong đổi ở Properties; thêm cổng trên tuyến ở cửa sổ Bố trí mặt bằng.",
                    "PlanGeoSiteFence", null, null, null, PlanLike, true, true,
                    _ => SiteTypeSubs("fence", id => SiteCreate.DrawRouteAsync("t:" + id), "hàng rào"), false, true, false),
                new CreateCmd("road", "Đường (Road)", "Road",
                    "Vẽ tim đường theo loại: vẽ nét phác rồi Hoàn thành. Đường gặp nhau tự thành ngã ba, ngã tư; đỉnh gấp khúc tự bo cua. Đổi loại ở thanh tuỳ chọn khi đang vẽ, vẽ xong đổi loại, bề rộng ở Properties.",
                    "PlanGeoSiteRoad", null, null, null, PlanLike, false, true,
                    _ => SiteTypeSubs("road", SiteCreate.DrawRoadAsync, "đường"), false, true, false),
                new CreateCmd("gate", "Cổng (Gate)", "Gate",
                    "Đặt cổng công trình theo loại: bấm vị trí trên mặt bằng. Đổi loại ở thanh tuỳ chọn. Space xoay 90°, R xoay theo bước góc, Esc để thôi.",
                    "PlanGeoSiteGate", null, null, null, PlanLike, false, true,
                    _ => SiteTypeSubs("gate", SiteCreate.PlaceTypeAsync, "cổng"), true, true, false),
                new CreateCmd("util", "Điện, nước (Utility)", "Utility",
                    "Vẽ tuyến ống cấp nước, ống thoát nước, mương, cáp điện: vẽ nét phác rồi Hoàn thành. Hộp van, hố ga, cột tự chia theo khoảng cách; tuyến điện tự rải tủ điện lên cột. Đổi loại ở thanh tuỳ chọn khi đang vẽ, vẽ xong đổi ở Properties.",
                    "PlanGeoSiteUtil", null, null, null, PlanLike, false, true,
                    _ => SiteUtilSubs(), true, true, false),
                new CreateCmd("led", "Bảng LED (LED Board)", "LED",
                    "Đặt bảng LED theo loại: bấm vị trí trên mặt bằng. Đổi loại ở thanh tuỳ chọn. Space xoay 90°, R xoay theo bước góc, Esc để thôi.",
                    "PlanGeoSiteLed", null, null, null, PlanLike, true, true,
                    _ => SiteTypeSubs("ledboard", SiteCreate.PlaceTypeAsync, "bảng LED"), true, true, false),
                new CreateCmd("text", "Chữ 3D (3D Text)", "3D Text",
                    "Đặt chữ 3D theo loại: bấm vị trí trên mặt bằng. Đổi loại ở thanh tuỳ chọn. Nội dung chữ sửa sau khi đặt ở cửa sổ Bố trí mặt bằng, tab Quảng cáo.",
                    "PlanGeoSiteText", null, null, null, PlanLike, false, true,
                    _ => SiteTypeSubs("text3d", SiteCreate.PlaceTypeAsync, "chữ 3D"), true, true, false),
                new CreateCmd("sitewin", "Quản lý bố trí mặt bằng...", "",
                    "Cửa sổ Bố trí mặt bằng: thư viện, vị trí theo tiến độ, kiểm tra tầm với, bản vẽ công trường.",
                    "PlanGeoAnnoTypes", null, null, uc => SiteLayoutWIN.ShowFor(Window.GetWindow(uc)), null, true, false,
                    null, false, false, true),
            }, null);

        /// <summary>
        /// Single placeholder entry with no action, returned by every submenu builder while no
        /// project is open.
        /// </summary>
        static IReadOnlyList<CreateSub> SiteNoProject() =>
            new[] { new CreateSub("Chưa mở dự án", null, null, false, false, null, false, false) };

        /// <summary>Null when the command started, else the reason it could not.</summary>
        static async Task<string> SiteWhy(Task<(bool ok, string why)> run)
        {
            // Waits for the command to start and turns its (ok, why) pair into one nullable
            // message for the caller.
            var (ok, why) = await run;
            // For example, (true, "x") gives null, (false, "") gives the generic message, and
            // (false, "busy") gives "busy".
            return ok ? null : string.IsNullOrEmpty(why) ? "Không bắt đầu lệnh được." : why;
        }

        /// <summary>
        /// Lists the project's types of one family, each entry running run with its own key; word
        /// names the family in the empty-list placeholder.
        /// </summary>
        static IReadOnlyList<CreateSub> SiteTypeSubs(string family, Func<string, Task<(bool, string)>> run, string word)
        {
            if (!SiteCreate.HasProject) return SiteNoProject();
            // The lambda captures each c, so every entry starts the command with its own Key
            // rather than the last one in the list.
            var subs = SiteCreate.TypesOf(family)
                .Select(c => new CreateSub(c.Name, c.Tip, () => SiteWhy(run(c.Key)), c.On, false, null, true, false))
                .ToList();
            // With no types, the menu gets one entry with no action instead of staying empty.
            if (subs.Count == 0)
                subs.Add(new CreateSub("Dự án chưa có loại " + word + " nào", null, null, false, false, null, false, false));
            return subs;
        }

        static IReadOnlyList<CreateSub> SiteUtilSubs()
        {
            if (!SiteCreate.HasProject) return SiteNoProject();
            // Same shape as SiteTypeSubs, but the entries come from utility kinds and always draw
            // a route with the kind's key.
            var subs = SiteCreate.UtilKinds()
                .Select(c => new CreateSub(c.Name, c.Tip, () => SiteWhy(SiteCreate.DrawRouteAsync(c.Key)), c.On, false, null, true, false))
                .ToList();
            // Placeholder when the project defines no pipe, ditch or cable kind.
            if (subs.Count == 0)
                subs.Add(new CreateSub("Dự án chưa có loại ống, mương, cáp nào", null, null, false, false, null, false, false));
            return subs;
        }

        static IReadOnlyList<CreateSub> SitePeopleSubs()
        {
            if (!SiteCreate.HasProject) return SiteNoProject();
            // Default-parameter kinds, leaving "elec" out here because electrical panels are added
            // below either by type or as one default entry.
            var subs = SiteParamDoc.PpKinds
                .Where(k => k != "elec")
                .Select(k => new CreateSub(SiteParamKit.KindName(k), null, () => SiteWhy(SiteCreate.PlaceParamAsync(k)), false, false, null, true, false))
                .ToList();
            // Electrical panel types defined in the project; their count picks which of the two
            // panel paths below is used.
            var elec = SiteCreate.TypesOf("elec");
            // The row with no action is added only when typed panels follow it.
            if (elec.Count > 0)
                subs.Add(new CreateSub("TỦ ĐIỆN THEO LOẠI", null, null, false, true, null, false, false));
            // Typed panels are placed by type key, unlike the default-parameter kinds above.
            subs.AddRange(elec.Select(c => new CreateSub(c.Name, c.Tip, () => SiteWhy(SiteCreate.PlaceTypeAsync(c.Key)), c.On, false, null, true, false)));
            // So "elec" appears either as typed panels or as the single default entry, never both.
            if (elec.Count == 0)    // no panel types yet: the default panel
                subs.Add(new CreateSub(SiteParamKit.KindName("elec"), null, () => SiteWhy(SiteCreate.PlaceParamAsync("elec")), false, false, null, true, false));
            return subs;
        }

        /// <summary>
        /// Builds the library submenu, keeping plant items when plants is true and the matching
        /// non-plant items otherwise, as decided by SiteLibFits.
        /// </summary>
        static IReadOnlyList<CreateSub> SiteLibSubs(bool plants, Func<string, Task<(bool, string)>> run)
        {
            if (!SiteCreate.HasProject) return SiteNoProject();
            var libs = SiteCreate.Libs().Where(l => SiteLibFits(l, plants)).ToList();
            // An empty filtered library gives one placeholder entry whose text depends on plants.
            if (libs.Count == 0)
                return new[] { new CreateSub(plants ? "Thư viện chưa có cây nào (nhập bằng nút Anim ở 3D View)" : "Thư viện chưa có mục nào (nhập bằng nút Anim ở 3D View)",
                    null, null, false, false, null, false, false) };
            // Case-insensitive name comparer for the SiteVn culture, used both to order groups and
            // within SiteLibGroupItems and SiteLibGroup.
            var byName = StringComparer.Create(SiteVn, true);
            // Groups are ordered by the smallest GroupOrder among their items, then by name;
            // groups with orders {3,5} and {1} put the second first.
            var groups = libs.GroupBy(l => l.Group)
                .OrderBy(g => g.Min(l => l.GroupOrder))
                .ThenBy(g => g.Key, byName)
                .ToList();
            // A single group is flattened into the menu itself instead of one nested level.
            if (groups.Count == 1) return SiteLibGroupItems(groups[0], run, byName);
            // With several groups, each group becomes one entry built by SiteLibGroup.
            return groups.Select(g => SiteLibGroup(g, run, byName)).ToList();
        }

        // Ctx bar (Format cho mục đang chọn), same slot as 3D / Sheet / Plant / Graph ctx.
        void ClearCtx()
        {
            // Emptying the signature makes the next RibbonCtx.Apply rebuild the group instead of
            // treating it as unchanged.
            _ctxSig = ""; _ctxHas = false;
            RibbonCtx.Clear(GbCtx, CtxHost, ColCtx);
        }

        /// <summary>
        /// Reads the "ctx" object of a page result; sheets, _shoreOn, or a missing or non-object
        /// "ctx" hide the Format group.
        /// </summary>
        void ApplyCtx(JsonElement r)
        {
            JsonElement c = default;
            // The group is cleared only when something was shown, so repeated results without
            // "ctx" do no ribbon work.
            if (Def.IsSheet || _shoreOn || !r.TryGetProperty("ctx", out c) || c.ValueKind != JsonValueKind.Object)
            { _ctxHas = false; if (_ctxSig.Length > 0) ClearCtx(); return; }
            // Clone keeps the element valid after the JsonDocument behind r is disposed, so
            // ApplyCtxNow can reuse it later.
            _ctxLast = c.Clone(); _ctxHas = true;
            ApplyCtxNow();
        }

        /// <summary>
        /// Renders from the stored _ctxLast, so it can run again without a fresh page result.
        /// </summary>
        void ApplyCtxNow()
        {
            if (!_ctxHas) return;
            bool textual = false;
            try
            {
                // Widths of 1.0 or less are treated as not measured yet, leaving the full layout.
                double avail = RibbonAvail();
                // Shrink the Format group to text when it and the other groups would not fit
                // the ribbon's available width.
                if (avail > 1.0)
                    textual = RibbonOthers(true) + RibbonCtx.GroupWidth(RibbonCtx.Cols(_ctxLast), false) > avail;
            }
            catch { textual = false; }
            // Apply gets the previous signature and returns the new one; clicks in the group are
            // sent to the page as "ctxAct".
            _ctxSig = RibbonCtx.Apply(this, GbCtx, CtxHost, ColCtx, _ctxLast, _ctxSig,
                act => Send("ctxAct", act, true), ActiveBrush, textual);
        }

        /// <summary>Library / material management buttons: Materials runs the page's own manager;
        /// Styles and Snaps open their desktop windows.</summary>
        void BtnManage_Click(object sender, RoutedEventArgs e)
        {
            // The button's CommandParameter picks the action; any other value or a missing
            // parameter does nothing.
            var act = (sender as System.Windows.Controls.Primitives.ButtonBase)?.CommandParameter as string ?? "";
            // Started without awaiting; OpenMaterialsAsync catches and logs its own errors.
            if (act == "mat") { _ = OpenMaterialsAsync(); return; }
            if (act == "style") { ObjStylesWIN.Open(this); return; }
            // Only "snap" reaches here, and it is passed on as the window's mode.
            if (act == "snap") { PlanManageWIN.Open(this, act); return; }
        }

        /// <summary>Ask the page's plan to open its material library; if the page has not
        /// answered yet, tell the user it is still loading.</summary>
        async Task OpenMaterialsAsync()
        {
            try
            {
                // The script returns the string 'null' when the page has no beltarixPlan or cmd,
                // and String(null) also yields "null", so both cases land in the check below.
                var res = await EvalPageAsync(
                    "(function(){ var P = window.beltarixPlan; return P && P.cmd ?"
                    + " String(P.cmd('prop', { k: 'matLib', v: null })) : 'null'; })()");
                // No usable answer means the plan script is not ready, so the user is asked to
                // retry instead of being shown an error.
                if (res == null || res == "null")
                    BTMessage.Show("Mặt bằng đang nạp, thử lại sau giây lát.", MessageInfo.Information, MessageButtons.OK, "Materials", null, MessageResult.None);
            }
            catch (Exception ex) { try { App.WriteErrorLog("PlanViewTabUC.OpenMaterials", ex); } catch { } }
        }

        // ==================================================================
        // PHASE BAR: the per-view phase and filter, shared with the 3D View.
        // ==================================================================

        /// <summary>Hook the phase data once and fill the phase bar.</summary>
        void PhaseBar_Loaded(object? sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control is re-added to the visual tree, so
            // subscribing is guarded by _viewPhaseHooked.
            try
            {
                // Subscribed once; the handler drops itself when this tab is closed.
                GalvoFen.Phasing.PhaseViews2D.EnsureHooked();
                if (!_viewPhaseHooked)
                {
                    _viewPhaseHooked = true;
                    // This handler unsubscribes itself in OnViewPhaseDataPushed once the tab is
                    // closed.
                    GalvoFen.Phasing.PhaseViews2D.Pushed += OnViewPhaseDataPushed;
                }
                SyncPhaseBar(reload: true);                 // dropdown from the 3D's library
                // Sheets skip the push; their phase is synced from the sheet in
                // ApplyViewPhaseAsync.
                if (!Def.IsSheet)
                    _ = GalvoFen.Phasing.PhaseViews2D.PushAsync(true);
            }
            catch (Exception) { }
        }

        /// <summary>Fill the two combos and show this page's own state now.</summary>
        void SyncPhaseBar(bool reload)
        {
            // Setting SelectedValue below raises SelectionChanged; the flag makes both handlers
            // return early, and finally clears it even on error.
            _phaseBarSync = true;
            try
            {
                // Null when this page has no own choice and so follows the other view.
                var own = GalvoFen.Phasing.PhaseViews2D.GetOwn(Def.Key);  // this page's own choice
                if (reload || (CbPhase.ItemsSource == null))    // Phase list + entry 0 = Follow
                {
                    var items = GalvoFen.Phasing.PhaseView3D.Instance.PhaseItems();
                    // Entry 0 of the 3D list is replaced by a Follow item whose Id is "", the
                    // value SelectedValue uses for following.
                    if (items.Count > 0)
                        items[0] = new GalvoFen.Phasing.PhaseView3D.Item { Id = "", Label = FollowLabel };
                    CbPhase.ItemsSource = items;
                }
                if (reload || (CbPhaseFilter.ItemsSource == null))
                    CbPhaseFilter.ItemsSource = GalvoFen.Phasing.PhaseView3D.FilterItems();
                // Null own state selects the Follow entry.
                CbPhase.SelectedValue = own?.PhaseId ?? "";     // "" = Follow the 3D View
                // The filter only applies on top of this page's own phase.
                CbPhaseFilter.SelectedValue = own?.FilterId ?? "bptc";  // the 3D View's default
                // The filter combo is editable only while the page has its own phase.
                CbPhaseFilter.IsEnabled = own != null;
            }
            catch (Exception) { }
            finally { _phaseBarSync = false; }
        }

        /// <summary>The label for the dropdown's first entry.</summary>
        internal string FollowLabel => Def.IsSheet ? "Theo view trên tờ" : "Theo 3D View";

        /// <summary>
        /// Reloading on open shows phases added in the 3D View since the list was filled.
        /// </summary>
        void CbPhase_DropDownOpened(object? sender, EventArgs e) => SyncPhaseBar(reload: true);

        void CbPhase_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Ignores changes made by SyncPhaseBar itself.
            if (_phaseBarSync) return;
            string phaseId = CbPhase.SelectedValue as string ?? "";
            if (Def.IsSheet)                        // on a sheet the phase is saved on the sheet
            {
                // The current filter is saved together with the new phase in one call.
                PlanViewService.SetSheetPhase(Def.SheetId, phaseId, CbPhaseFilter.SelectedValue as string);
                // Re-reads the stored state so the filter combo matches whatever own setting now
                // exists.
                SyncPhaseBar(false);
                _ = ApplyViewPhaseAsync();
                return;
            }
            // For plan views the choice is stored per view under Def.Key.
            GalvoFen.Phasing.PhaseViews2D.Set(Def.Key, phaseId, CbPhaseFilter.SelectedValue as string);
            SyncPhaseBar(false);
            _ = ApplyViewPhaseAsync();              // the per-view setting drives this page
        }

        void CbPhaseFilter_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Without this guard, refilling the combos would write the default filter back as a
            // user choice.
            if (_phaseBarSync) return;              // also fires on the programmatic re-sync
            // A filter only exists on top of this page's own phase.
            var own = GalvoFen.Phasing.PhaseViews2D.GetOwn(Def.Key);
            // With no own phase there is nothing to attach a filter to, so the selection is not
            // stored.
            if (own == null) return;
            string filterId = CbPhaseFilter.SelectedValue as string;
            // Sheets store the filter with the current own phase id; the combos are not re-synced
            // on this path.
            if (Def.IsSheet)                        // sheet filter is saved on the sheet
            { PlanViewService.SetSheetPhase(Def.SheetId, own.PhaseId, filterId); _ = ApplyViewPhaseAsync(); return; }
            GalvoFen.Phasing.PhaseViews2D.Set(Def.Key, own.PhaseId, filterId);
            _ = ApplyViewPhaseAsync();
        }

        void OnViewPhaseDataPushed()
        {
            // Subscriptions are removed lazily, on the first push after close.
            if (IsClosed)                           // late push after this tab closed: drop the subscription
            { GalvoFen.Phasing.PhaseViews2D.Pushed -= OnViewPhaseDataPushed; return; }
            _ = ApplyViewPhaseAsync();
        }

        internal async Task ApplyViewPhaseAsync()
        {
            // Nothing is applied until the page has been entered or after it closes.
            if (IsClosed || !_entered) return;
            try
            {
                // The first call on a sheet copies the sheet's stored phase once; the combos are
                // refreshed only if the sync reports a change.
                if (Def.IsSheet && !_sheetPhaseSynced)  // first time this sheet shows: sync its
                {                                       // phase once, then pick the new state up
                    _sheetPhaseSynced = true;
                    if (await PlanViewService.SyncSheetPhaseAsync(this))
                        SyncPhaseBar(false);
                    // Checked again because the tab may have closed or left during the await.
                    if (IsClosed || !_entered) return;
                }
                // Null means no phase applies, so colours are reset or the borrowed view is
                // released below.
                var s = GalvoFen.Phasing.PhaseViews2D.Get(Def.Key);  // effective setting
                if (_live is { } lv)                    // Own 3D live inside the plan
                {
                    // A live view that is not ready gets nothing, and _viewPhaseOn keeps its last
                    // value.
                    if (!lv.Ready) return;
                    if (s == null)
                    {
                        // The reset is sent only when a phase was applied before, so repeated null
                        // settings send nothing.
                        if (_viewPhaseOn) { _viewPhaseOn = false; await lv.ReceiveAsync("resetColors", "{\"phaseOff\":true}"); }
                        return;
                    }
                    var payload = GalvoFen.Phasing.PhaseView3D.Instance.BuildPayloadFor(s.PhaseId, s.FilterId);
                    // A null payload leaves the live view unchanged and does not mark the phase as
                    // on.
                    if (payload == null) return;
                    // The payload is sent as JSON; _viewPhaseOn is set only after the send
                    // completes without an exception.
                    await lv.ReceiveAsync("apply4DState", System.Text.Json.JsonSerializer.Serialize(payload));
                    _viewPhaseOn = true;
                }
                else if (_viewer != null)               // Borrow the 3D View: repaint its 3D
                    GalvoFen.Phasing.PhaseView3D.Instance.SetBorrowedView(s == null ? null : Def.Key);
            }
            catch (Exception) { }
        }

        // ============================================================================
    }
}
