/*
 * Turns viewer edit-mode keys into actions for whichever editor owns the current selection. State
 * comes only from "animDirect" scene messages, which replace the whole snapshot each time, and a
 * viewer replacement clears it. TryHandle settles undo and redo first, then requires an active
 * owner. Arrow and Page keys are forwarded to the viewer's script for every owner. Delete and
 * Ctrl+D go to the site window when it is open, to the site service or a newly opened site window
 * when it is not, or to the element services for "element".
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using GalvoFen.Services;
using GalvoFen.Views;

namespace GalvoFen.Anim4D;

/// <summary>Phím tắt cho chế độ sửa trực tiếp trên viewer: mũi tên / PageUp / PageDown, Delete, Ctrl+D, Ctrl+Z / Ctrl+Y.</summary>
public static class AnimDirectKeys
{
    private static bool _hooked;

    /// <summary>
    /// True while either direct editing is on or some window still claims undo, so undo keys can be
    /// routed even after editing stops.
    /// </summary>
    public static bool Engaged => Active || UndoOwner != null;

    /// <summary>Hook một lần, dùng chung bởi cửa sổ Sửa cảnh và Xếp mặt bằng.</summary>
    public static void EnsureHooked()
    {
        // The guard keeps repeat calls from subscribing the handlers twice, which would run each
        // message and reset twice.
        if (_hooked) return;
        _hooked = true;
        AnimationService.Instance.SceneMessage += OnSceneMessage;
        AnimationService.Instance.ViewerReplaced += Reset;
    }

    private static void Reset()
    {
        // Clears the selection left over from the previous viewer so its ids are not used against
        // the new one.
        Active = false; Owner = null; TargetId = null; TargetIds = Array.Empty<string>(); UndoOwner = null;
    }

    public static bool Active { get; private set; }
    /// <summary>"site" | "scene" | "element" — ai đang sửa trực tiếp.</summary>
    public static string Owner { get; private set; }
    public static string TargetId { get; private set; }
    /// <summary>Mọi id đã chọn; nếu không có thì chỉ gồm TargetId.</summary>
    public static IReadOnlyList<string> TargetIds { get; private set; } = Array.Empty<string>();
    /// <summary>Ai nhận Ctrl+Z / Ctrl+Y: "site" hoặc "scene".</summary>
    public static string UndoOwner { get; private set; }

    private static void OnSceneMessage(string type, JsonElement m)
    {
        if (type != "animDirect" || m.ValueKind != JsonValueKind.Object) return;
        try
        {
            // defensive: message lacks "active" — treated as inactive
            Active = m.TryGetProperty("active", out var a) && a.ValueKind == JsonValueKind.True;
            // Each field is overwritten on every message, so a field missing from the message
            // becomes null rather than keeping its old value.
            Owner = m.TryGetProperty("owner", out var o) && o.ValueKind == JsonValueKind.String ? o.GetString() : null;
            TargetId = m.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String ? i.GetString() : null;
            UndoOwner = m.TryGetProperty("undo", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() : null;
            var ids = new List<string>();
            if (m.TryGetProperty("ids", out var idsJ) && idsJ.ValueKind == JsonValueKind.Array)
            {
                // Non-string and empty entries are skipped, so a list holding only such entries
                // falls back to TargetId below.
                foreach (var x in idsJ.EnumerateArray())
                    if (x.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(x.GetString())) ids.Add(x.GetString());
            }
            // defensive: an empty ids list falls back to the single targetId
            if (ids.Count == 0 && !string.IsNullOrEmpty(TargetId)) ids.Add(TargetId);
            TargetIds = ids;
        }
        catch (Exception) { } // defensive: malformed snapshot is dropped, keys stay off
    }

    /// <summary>Trả true nếu phím đã được xử lý.</summary>
    public static bool TryHandle(Key key, ModifierKeys mods)
    {
        bool site = SiteLayoutWIN.IsOpen;
        bool? redo = null;
        // Ctrl+Z means undo (redo=false); Ctrl+Y or Ctrl+Shift+Z means redo (redo=true).
        if (mods == ModifierKeys.Control && key == Key.Z) redo = false;
        else if ((mods == ModifierKeys.Control && key == Key.Y) || (mods == (ModifierKeys.Control | ModifierKeys.Shift) && key == Key.Z)) redo = true;
        if (redo is bool r)
        {
            // Undo routing does not need Active. An open owning window is tried first; for "site"
            // the service's external undo is the fallback when it reports it can undo.
            if (UndoOwner == "site" && site) return SiteLayoutWIN.UndoFromViewer(r);
            if (UndoOwner == "scene" && AnimSceneWIN.IsOpen) return AnimSceneWIN.UndoFromViewer(r);
            if (UndoOwner == "site" && SiteLayoutService.Instance.CanUndoExternal(r)) return SiteLayoutService.Instance.UndoExternal(r);
        }
        // An undo key that no owner took falls through here and is later rejected: Ctrl+Z reaches
        // the Ctrl branch, which only accepts D.
        if (!Active || string.IsNullOrEmpty(Owner)) return false;
        if (Owner == "element") return TryElement(key, mods);
        // A "site" owner still works when its window is closed (siteOpen false), whereas a "scene"
        // owner needs its window open.
        bool siteOwner = Owner == "site", siteOpen = siteOwner && site;
        bool sceneOwner = Owner == "scene" && AnimSceneWIN.IsOpen;
        if (!siteOwner && !sceneOwner) return false;
        if (mods == ModifierKeys.Control)
        {
            // Ctrl+D is only for the site owner; every other Ctrl key is left unhandled.
            if (key != Key.D || !siteOwner) return false;
            if (siteOpen) return SiteLayoutWIN.DuplicateFromViewer();
            // With the site window closed, Ctrl+D opens it for the target, owned by the viewer
            // panel's window or else the main window. The key counts as handled even when no
            // target is set.
            if (!string.IsNullOrEmpty(TargetId))
            {
                Window owner;
                try { owner = GalvoFen.Views.IfcViewerPanel.Current != null ? Window.GetWindow(GalvoFen.Views.IfcViewerPanel.Current) : null; }
                catch { owner = null; }
                SiteLayoutWIN.ShowFor(owner ?? Application.Current?.MainWindow, TargetId);
            }
            return true;
        }
        switch (mods)
        {
            case ModifierKeys.None or ModifierKeys.Shift:
                var code = key switch
                {
                    Key.Left => "ArrowLeft", Key.Right => "ArrowRight", Key.Up => "ArrowUp",
                    Key.Down => "ArrowDown", Key.PageUp => "PageUp", Key.PageDown => "PageDown",
                    _ => null,
                };
                if (code != null)
                {
                    bool shift = mods == ModifierKeys.Shift;
                    // The script checks that the direct-edit object exists before calling it and
                    // yields null otherwise; the second argument tells it whether Shift was held.
                    SiteBridge.EvalAsync($"(window.bim4d && window.bim4d.anim && window.bim4d.anim.direct) ? window.bim4d.anim.direct.key({SiteBridge.Js(code)},{(shift ? "true" : "false")}) : null");
                    return true;
                }
                // Delete = xoá các đối tượng đang chọn
                if (key == Key.Delete && mods == ModifierKeys.None && siteOwner)
                {
                    if (siteOpen) return SiteLayoutWIN.DeleteFromViewer(TargetIds);
                    // With the window closed, the site service deletes directly and the key is
                    // reported as handled whatever that call does.
                    SiteLayoutService.Instance.DeleteExternal(TargetIds);
                    return true;
                }
                return false;
        }
        return false;
    }

    /// <summary>Mã phím mũi tên gửi cho anim.direct.key.</summary>
    private static string NudgeCode(Key key) => key switch
    {
        Key.Left => "ArrowLeft", Key.Right => "ArrowRight", Key.Up => "ArrowUp",
        Key.Down => "ArrowDown", Key.PageUp => "PageUp", Key.PageDown => "PageDown",
        _ => null
    };

    /// <summary>Sửa trực tiếp phần tử ngoài cảnh: mũi tên, Delete và Ctrl+D.</summary>
    private static bool TryElement(Key key, ModifierKeys mods)
    {
        // Ctrl+D asks the element view for similar elements to the target; with no target, Ctrl
        // keys end in the switch below as unhandled.
        if (mods == ModifierKeys.Control)
        {
            var evnovik = Evnovik.ElementView.Instance;
            if (key == Key.D && !string.IsNullOrEmpty(TargetId)) { evnovik.SimilarAsync(TargetId); return true; }
        }
        switch (mods)
        {
            case ModifierKeys.None or ModifierKeys.Shift:
                var code = NudgeCode(key);
                if (code != null) { SiteBridge.EvalAsync($"(window.bim4d && window.bim4d.anim && window.bim4d.anim.direct) ? window.bim4d.anim.direct.key({SiteBridge.Js(code)},{(mods == ModifierKeys.Shift ? "true" : "false")}) : null"); return true; }
                // Delete passes every selected id to the element editor and reports its error, or
                // else its report, when that text is not empty.
                if (key == Key.Delete && mods == ModifierKeys.None && TargetIds.Count > 0)
                { try { var r = GalvoFen.Evnovik.ElementEdit.Delete(TargetIds); var msg = r.Error ?? r.Report; if (msg.Length > 0) Services.Bim3dUndoService.Report(msg); } catch (Exception) { } return true; }
                return false;
        }
        return false;
    }
}
