/*
 * Provides editor tab items and their clickable, draggable headers. EditorTabItem pairs a title
 * and content with a tear-off flag and an optional EditorTab. EditorTabHeader turns raw mouse
 * input into three events. A press captures the mouse; moving past 4 units releases capture and
 * raises DragArmed for tear-off tabs, while a release without such a move raises Clicked. The
 * close glyph raises CloseClicked instead. The owner calls SetActive to switch styling, and hover
 * changes the background only while the header is not active.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Anim4D;
using GalvoFen.Coord;
using GalvoFen.ViewModels;
using GalvoFen.ViewProps;
using GalvoFen.Types;
using GalvoFen.Phasing;
using GalvoFen.Marks;
using GalvoFen.Schedules;
using GalvoFen.Terrain;

namespace GalvoFen;

public class EditorTabItem
{
    public string Title { get; }
    public UIElement Content { get; set; }
    public bool CanTearOff { get; }
    /// <summary>
    /// When set, the header label follows this tab's title changes.
    /// </summary>
    public Panels.EditorTab? EditorTab { get; }
    public EditorTabItem(string title, UIElement content, bool canTearOff = true, Panels.EditorTab? editorTab = null)
    { Title = title; Content = content; CanTearOff = canTearOff; EditorTab = editorTab; }
}

// Tab header giống Revit: click để chuyển tab, kéo để tách tab ra.
public class EditorTabHeader : Border
{
    private static readonly System.Windows.Media.SolidColorBrush BgNormal = new(System.Windows.Media.Color.FromRgb(0xFF, 0xFF, 0xFF));
    /// <summary>
    /// BgActive and BgHover share a colour but are distinct instances. The hover handlers compare
    /// references, so a merely hovered header is never mistaken for the active one.
    /// </summary>
    private static readonly System.Windows.Media.SolidColorBrush BgActive = new(System.Windows.Media.Color.FromRgb(0xE3, 0xE9, 0xEF));
    private static readonly System.Windows.Media.SolidColorBrush BgHover  = new(System.Windows.Media.Color.FromRgb(0xE3, 0xE9, 0xEF));
    private static readonly System.Windows.Media.SolidColorBrush FgNormal = new(System.Windows.Media.Color.FromRgb(0x0F, 0x48, 0x7E));
    private static readonly System.Windows.Media.SolidColorBrush FgActive = new(System.Windows.Media.Color.FromRgb(0x1E, 0x2A, 0x36));

    public EditorTabItem TabItem { get; }
    public event Action? Clicked;
    public event Action? CloseClicked;
    /// <summary>
    /// Passes the header itself so the listener knows which tab is being dragged.
    /// </summary>
    public event Action<EditorTabHeader>? DragArmed;

    /// <summary>
    /// True from a press on the header until it is released, turned into a drag or loses capture.
    /// </summary>
    private bool _mouseDown;
    private System.Windows.Point _downPt;
    private readonly TextBlock _title;

    public EditorTabHeader(EditorTabItem item)
    {
        TabItem = item;
        Background = BgNormal;
        BorderBrush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0x3F, 0x3F, 0x46));
        BorderThickness = new Thickness(0, 0, 1, 0);
        Padding = new Thickness(12, 6, 8, 6);
        Cursor = System.Windows.Input.Cursors.Hand;

        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        _title = new TextBlock
        {
            Text = item.Title, Foreground = FgNormal,
            FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        };
        // The label is updated when Title or DisplayTitle changes and always takes its text from
        // Title.
        panel.Children.Add(_title);
        // Tên tab đổi theo EditorTab → đổi nhãn ngay trên header.
        if (item.EditorTab is { } et)
            et.PropertyChanged += (_, e) =>
            { if (e.PropertyName is nameof(Panels.EditorTab.Title) or nameof(Panels.EditorTab.DisplayTitle)) _title.Text = et.Title; };

        // Only tear-off tabs get a close glyph, so other tabs cannot be closed from the header.
        if (item.CanTearOff)
        {
            var closeBtn = new TextBlock
            {
                Text = "✕", Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x64, 0x64, 0x64)),
                FontSize = 10, VerticalAlignment = VerticalAlignment.Center,
                Cursor = System.Windows.Input.Cursors.Hand,
                Padding = new Thickness(2)
            };
            closeBtn.MouseEnter += (_, _) => closeBtn.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xD4, 0xD4, 0xD4));
            closeBtn.MouseLeave += (_, _) => closeBtn.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x64, 0x64, 0x64));
            // Handling the press here stops it bubbling to the header, so no capture starts.
            // Handling the release keeps the header from also raising Clicked.
            closeBtn.MouseLeftButtonDown += (_, e) => { e.Handled = true; };
            closeBtn.MouseLeftButtonUp += (_, e) => { CloseClicked?.Invoke(); e.Handled = true; };
            panel.Children.Add(closeBtn);
        }

        Child = panel;

        MouseLeftButtonDown += (_, e) =>
        {
            _mouseDown = true;
            _downPt = e.GetPosition(this);
            // Capture keeps move and release events coming even after the pointer leaves the
            // header.
            CaptureMouse();
        };

        MouseMove += (_, e) =>
        {
            if (!_mouseDown || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
            var delta = e.GetPosition(this) - _downPt;
            // Either axis beyond 4 counts as a drag: a move of (3, 5) arms it, while (4, 4) does
            // not.
            if (Math.Abs(delta.X) > 4 || Math.Abs(delta.Y) > 4)
            {
                // Once the press becomes a drag, the later release raises no Clicked; for tabs
                // that cannot tear off, the gesture simply ends.
                ReleaseMouseCapture();
                _mouseDown = false;
                if (item.CanTearOff) DragArmed?.Invoke(this);
            }
        };

        MouseLeftButtonUp += (_, _) =>
        {
            // Clicked is raised only for a press that was neither turned into a drag nor cancelled
            // by lost capture.
            if (_mouseDown)
            {
                _mouseDown = false;
                ReleaseMouseCapture();
                Clicked?.Invoke();
            }
        };

        // If another element takes capture, the pending press is dropped and the release will not
        // count as a click.
        LostMouseCapture += (_, _) => _mouseDown = false;

        MouseEnter += (_, _) => { if (Background != BgActive) Background = BgHover; };
        MouseLeave += (_, _) => { if (Background != BgActive) Background = BgNormal; };
    }

    public void SetActive(bool active)
    {
        Background = active ? BgActive : BgNormal;
        // The active tab gets a 2-unit top accent in blue; inactive tabs keep only the 1-unit
        // right separator.
        BorderThickness = active ? new Thickness(0, 2, 1, 0) : new Thickness(0, 0, 1, 0);
        BorderBrush = active
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0x7A, 0xCC))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x3F, 0x3F, 0x46));
        _title.Foreground = active ? FgActive : FgNormal;
    }
}
