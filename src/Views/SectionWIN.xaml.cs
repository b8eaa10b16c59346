using System;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using GalvoFen.Plan;

namespace GalvoFen.Views;

/// <summary>
/// Section box of a 3D view, opened when the page posts sectionOpen: six sliders give the box as
/// fractions of the model extents and go to the page as sectionBox {x:[a,b], y:[a,b], z:[a,b]};
/// the page reports the section back with sectionState. One window per view.
/// </summary>
public partial class SectionWIN : Window
{
    private static SectionWIN? _primary;
    private readonly Func<string, object, Task> _send;
    private bool _ready;

    private SectionWIN(string title, Func<string, object, Task> send)
    {
        InitializeComponent();
        Title = title;
        _send = send;
        _ready = true;
    }

    /// <summary>The main 3D view's section window.</summary>
    public static void OpenPrimary()
    {
        if (_primary != null) { _primary.Activate(); return; }
        var mw = MainWindow.Instance;
        if (mw == null) return;
        _primary = new SectionWIN("Mặt cắt 3D View", (c, p) => mw.SendToViewerPublic(c, p)) { Owner = mw };
        _primary.Closed += (_, _) => _primary = null;
        _primary.Show();
    }

    /// <summary>The section window of a perspective tab's own frame.</summary>
    internal static void OpenFor(LiveViewHost host, Persp3DTabUC tab)
    {
        var w = new SectionWIN("Mặt cắt: " + tab.Def.Name, (c, p) => host.ReceiveAsync(c, JsonSerializer.Serialize(p)))
        { Owner = Window.GetWindow(tab) };
        w.Show();
    }

    private void Box_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready) return;
        static double[] R(double a, double b) => new[] { Math.Min(a, b) / 100.0, Math.Max(a, b) / 100.0 };
        _ = _send("sectionBox", new { x = R(XMin.Value, XMax.Value), y = R(YMin.Value, YMax.Value), z = R(ZMin.Value, ZMax.Value) });
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        _ready = false;
        XMin.Value = YMin.Value = ZMin.Value = 0;
        XMax.Value = YMax.Value = ZMax.Value = 100;
        _ready = true;
        _ = _send("sectionBox", new { x = new[] { 0.0, 1.0 }, y = new[] { 0.0, 1.0 }, z = new[] { 0.0, 1.0 }, off = true });
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
