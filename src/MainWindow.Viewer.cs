using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using GalvoFen.Services;

namespace GalvoFen
{
    /// <summary>
    /// Talks to the main 3D viewer page: commands go in through window.bim4d.receive(cmd, payload),
    /// messages come back as JSON strings ({type, ...}) and are routed to the part that owns them.
    /// </summary>
    public partial class MainWindow
    {
        private bool _bimRefreshQueued;

        /// <summary>
        /// Sends a command to the viewer. Before the page has first loaded it waits for it (at most
        /// InitialViewerWaitTimeout), so start-up restores and appends reach the page; later it is
        /// dropped while the page is not there.
        /// </summary>
        private async Task SendToViewer(string cmd, object? data)
        {
            await WaitForInitialViewerAsync();
            await TrySendToViewerAsync(cmd, data);
        }

        /// <summary>True when the page took the command (bim4d.receive exists and ran).</summary>
        private async Task<bool> TrySendToViewerAsync(string cmd, object? data)
        {
            // WebView2 is only reachable on the UI thread; calls from elsewhere hop over first.
            if (!Dispatcher.CheckAccess())
                return await Dispatcher.InvokeAsync(() => TrySendToViewerAsync(cmd, data)).Task.Unwrap();
            var core = WebViewer?.CoreWebView2;
            if (core == null) return false;
            // Commands that reset visibility on the page make the hidden-state record stale.
            if (VisibilityResettingCommands.Contains(cmd)) _hiddenByModel.Clear();
            try
            {
                var json = JsonSerializer.Serialize(data ?? new { });
                var res = await core.ExecuteScriptAsync(
                    $"(function(){{ if(!window.bim4d || !window.bim4d.receive) return false; window.bim4d.receive({JsonSerializer.Serialize(cmd)},{json}); return true; }})()");
                return res == "true";
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[MainWindow SendToViewer {cmd}] {ex.Message}");
                return false;
            }
        }

        private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string text;
            try { text = e.TryGetWebMessageAsString(); } catch { return; }
            if (string.IsNullOrEmpty(text) || text[0] != '{') return;
            try
            {
                using var doc = JsonDocument.Parse(text);
                var msg = doc.RootElement;
                var type = ReadString(msg, "type");
                if (string.IsNullOrEmpty(type)) return;
                switch (type)
                {
                    case "viewerReady":
                        _viewerReady = true;
                        _viewerFirstReady.TrySetResult(true);
                        Services.Hardware.ViewerPerf.ApplyAsync(WebViewer?.CoreWebView2);
                        break;
                    case "elementSelected":
                        HandleElementSelected(msg);
                        break;
                    case "modelLoaded":
                    {
                        var fileName = ReadString(msg, "fileName") ?? ReadString(msg, "modelId") ?? "";
                        _vm.IsIfcLoaded = true;
                        _editorPanel?.ViewerPanel?.NotifyModelLoaded(fileName, ReadInt(msg, "count", 0),
                            ReadInt(msg, "totalModels", 1), ReadInt(msg, "totalCount", -1));
                        CompleteModelOp(ReadString(msg, "requestId"), ReadString(msg, "modelId"), true, null);
                        break;
                    }
                    case "modelTree":
                    case "modelTreeFull":
                    {
                        var modelId = ReadString(msg, "modelId");
                        if (string.IsNullOrEmpty(modelId) || !msg.TryGetProperty("tree", out var t) || t.ValueKind != JsonValueKind.Object) break;
                        var tree = t.Deserialize<Dictionary<string, Dictionary<string, List<int>>>>();
                        if (tree == null) break;
                        PsetsDataService.Instance.SetModelTree(tree, modelId);
                        _ = RefreshBrowserAfterModelChangeAsync();
                        break;
                    }
                    case "idMapping":
                    {
                        var modelId = ReadString(msg, "modelId");
                        if (string.IsNullOrEmpty(modelId) || !msg.TryGetProperty("map", out var m) || m.ValueKind != JsonValueKind.Object) break;
                        var map = new Dictionary<int, int>();
                        foreach (var p in m.EnumerateObject())
                            if (int.TryParse(p.Name, out var expr) && p.Value.TryGetInt32(out var local)) map[expr] = local;
                        PsetsDataService.Instance.SetIdMapping(map, modelId);
                        break;
                    }
                    case "propsData":
                        ViewProps.PropsBridge.Load(msg.Clone());
                        break;
                    case "showProperties":
                        ShowPropertiesPanel();
                        break;
                    case "clashFocusPairDone":
                    {
                        var reqId = ReadInt(msg, "requestId", 0);
                        if (_clashFocusWaiters.TryGetValue(reqId, out var tcs))
                            tcs.TrySetResult(!(msg.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False));
                        break;
                    }
                    case "clashProgress":
                        _vm.clashVM.OnClashProgress(ReadString(msg, "testId") ?? "", ReadInt(msg, "percent", 0));
                        break;
                    case "clashResult":
                        if (msg.TryGetProperty("items", out var items))
                            _ = _vm.clashVM.OnClashResult(ReadString(msg, "testId") ?? "", items.Clone());
                        break;
                    default:
                        if (type.StartsWith("building", StringComparison.Ordinal))
                            Building.BuildingService.Instance.OnViewerMessage(type, msg.Clone());
                        else
                            HandleExtraViewerMessage(type, msg);
                        break;
                }
            }
            catch (Exception ex)
            {
                try { App.WriteErrorLog("MainWindow.OnWebMessageReceived", ex); } catch { }
            }
        }

        /// <summary>
        /// Selection from the page: {groups:[{modelId|key, ids}]} and the last picked
        /// {modelId, expressId}. Keeps the selection record, mirrors it to live views and asks the page
        /// for the properties of the last picked element.
        /// </summary>
        private void HandleElementSelected(JsonElement msg)
        {
            _selectedGroups.Clear();
            if (msg.TryGetProperty("groups", out var groups) && groups.ValueKind == JsonValueKind.Array)
            {
                foreach (var g in groups.EnumerateArray())
                {
                    var key = ReadString(g, "modelId") ?? ReadString(g, "key");
                    if (string.IsNullOrEmpty(key) || !g.TryGetProperty("ids", out var ids) || ids.ValueKind != JsonValueKind.Array) continue;
                    var list = ids.EnumerateArray().Where(i => i.ValueKind == JsonValueKind.Number).Select(i => i.GetInt32()).ToList();
                    if (list.Count > 0) _selectedGroups[key] = list;
                }
            }
            var lastModel = ReadString(msg, "modelId");
            var lastId = ReadInt(msg, "expressId", -1);
            if (_selectedGroups.Count == 0 && !string.IsNullOrEmpty(lastModel) && lastId >= 0)
                _selectedGroups[lastModel] = new List<int> { lastId };

            int count = _selectedGroups.Values.Sum(v => v.Count);
            _vm.SelectionCount = count;
            _vm.SelectionName = count == 0 ? "" : (ReadString(msg, "name") ?? (count == 1 ? "1 cấu kiện" : count + " cấu kiện"));
            if (count == 0) _vm.propertyVM.Clear();

            Plan.LiveViewService.OnPrimarySelection(msg);
            ViewProps.PropsBridge.RaiseHint();
            if (!string.IsNullOrEmpty(lastModel) && lastId >= 0)
                _ = SendToViewer("getProps", new { localId = lastId, modelId = lastModel });
        }

        /// <summary>
        /// The current project changed: once the burst of changes is over, the model data shown from
        /// the old project goes (selection, properties) and the model tree is rebuilt from what is loaded.
        /// </summary>
        private void RequestBIMRefresh()
        {
            if (_bimRefreshQueued) return;
            _bimRefreshQueued = true;
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                _bimRefreshQueued = false;
                try
                {
                    _selectedGroups.Clear();
                    _vm.SelectionCount = 0;
                    _vm.SelectionName = "";
                    _vm.propertyVM.Clear();
                    await RefreshBrowserAfterModelChangeAsync();
                }
                catch (Exception ex) { App.WriteErrorLog("MainWindow.RequestBIMRefresh", ex); }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>Viewer ribbon "Append": pick an IFC or .frag and add it to the project.</summary>
        private async void BtnOpenIfc_Click(object sender, RoutedEventArgs e)
        {
            try { await AppendIfcWithDialogAsync(); }
            catch (Exception ex) { App.WriteErrorLog("MainWindow.BtnOpenIfc_Click", ex); }
        }
    }
}
