/*
 * Hosts one torn-off editor tab in a borderless, resizable window whose header holds a back
 * button, an optional tab command bar, the title and minimize, maximize and close buttons. When a
 * MainVM is passed, the window uses it as DataContext and wraps the content in a new
 * DockingManager filled with workspace panels for the tab's group; otherwise the content sits
 * directly in the second grid row. The back button or a double-click near the top calls DockBack,
 * which detaches the content, raises RequestDockBack with the tab and closes. Closing the window
 * also detaches the content, so it can be parented elsewhere.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using GalvoFen.Panels;
using GalvoFen.ViewModels;
using GalvoFen.Views;

namespace GalvoFen.Controls;

public class FloatingEditorWindow : Window
{
    private readonly EditorTab _tab;
    private readonly UIElement _content;
    private Grid _root;
    /// <summary>
    /// Set by the first DockBack so a second back request does not raise RequestDockBack again.
    /// </summary>
    private bool _dockBackDone;
    private Button _maximizeBtn;

    private DockingManager _dock;
    public DockingManager Dock => _dock;

    public event Action<EditorTab> RequestDockBack;

    public FloatingEditorWindow(EditorTab tab, string title,
        UIElement content, double left, double top, MainVM vm = null)
    {
        _tab = tab;
        _content = content;

        Title = title;
        Width = 900;
        Height = 600;
        Left = left;
        Top = top;
        Background = new SolidColorBrush(Color.FromRgb(30, 30, 30));
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResize;

        // A caption height of zero removes the system title bar but keeps a 4-pixel resize border,
        // so the header's own mouse handler must do the window dragging.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            ResizeBorderThickness = new Thickness(4),
            CaptionHeight = 0,
            GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false,
        });

        // === Layout ===
        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // === Header ===
        var header = new Border();
        if (Application.Current.Resources["BeltarixBorderHeader"] is Style headerStyle)
            header.Style = headerStyle;

        var headerGrid = new Grid { Height = 30 };
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Column 0 holds the back button, 1 the optional command bar, 2 the stretching title and 3
        // the window buttons.
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });  // CommandBar
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // === Back button ===
        var backBtn = MakeIconBtn("GeoArrowLeft", "BeltarixButton");
        backBtn.ToolTip = "Quay về cửa sổ chính";
        backBtn.Click += (_, _) => DockBack();
        Grid.SetColumn(backBtn, 0);

        // === Title ===
        var titleText = new TextBlock
        {
            Text = title,
            Foreground = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
        };
        Grid.SetColumn(titleText, 2);

        // === Window control buttons ===
        var winCtrlPanel = new Grid();
        winCtrlPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
        winCtrlPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
        winCtrlPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });

        var minimizeBtn = MakeIconBtn("GeoMinimize", "BeltarixButton");
        minimizeBtn.Click += (_, _) => WindowState = WindowState.Minimized;
        Grid.SetColumn(minimizeBtn, 0);

        _maximizeBtn = MakeIconBtn("GeoMinToMax", "BeltarixButton");
        _maximizeBtn.Click += (_, _) => ToggleMaximize();
        Grid.SetColumn(_maximizeBtn, 1);

        var closeBtn = MakeIconBtn("GeoClose", "BeltarixButtonRed");
        closeBtn.Click += (_, _) => Close();
        Grid.SetColumn(closeBtn, 2);

        winCtrlPanel.Children.Add(minimizeBtn);
        winCtrlPanel.Children.Add(_maximizeBtn);
        winCtrlPanel.Children.Add(closeBtn);
        Grid.SetColumn(winCtrlPanel, 3);

        // Công cụ view (AutoCAD) / thao tác (Excel) nằm cùng hàng tiêu đề,
        // khớp dải công cụ của tab docked.
        headerGrid.Children.Add(backBtn);
        // The lambda hands back _content, so the bar acts on the hosted control; the flag tells
        // the bar whether that control supplies view commands.
        if (content is ITabUndo || content is ITabViewCmds || content is IfcViewerPanel)
        {
            var tabBar = TabCommands.BuildBar(() => _content,
                content is ITabViewCmds);
            Grid.SetColumn(tabBar, 1);
            headerGrid.Children.Add(tabBar);
        }
        headerGrid.Children.Add(titleText);
        headerGrid.Children.Add(winCtrlPanel);

        header.Child = headerGrid;

        // === DRAG MOVE ===
        header.MouseLeftButtonDown += (_, e) =>
        {
            // Only single clicks start a drag; a double-click is left to the MouseDoubleClick
            // handler, which docks the tab back.
            if (e.ClickCount != 1) return;
            if (e.ButtonState != MouseButtonState.Pressed) return;

            // Restoring first lets a maximized window be dragged straight out into normal size.
            if (WindowState == WindowState.Maximized)
                WindowState = WindowState.Normal;

            DragMove();
        };

        Grid.SetRow(header, 0);
        layout.Children.Add(header);

        UIElement editorLayer = content;
        if (vm != null)
        {
            // Torn-off content keeps the main window's bindings (ribbon commands bind to MainVM).
            DataContext = vm;
            var dock = new DockingManager();
            dock.EditorArea.Content = content;
            if (content is IEditorTabHeaderProvider provider
                && provider.HeaderContent != null)
                dock.HeaderArea.Content = provider.HeaderContent;
            // A null tab or an empty group falls back to the "3D" panel set.
            string group = string.IsNullOrEmpty(tab?.Group) ? "3D" : tab.Group;
            WorkspacePanels.PopulateFor(dock, group, vm);
            _dock = dock;
            editorLayer = dock;
        }
        Grid.SetRow(editorLayer, 1);
        layout.Children.Add(editorLayer);

        _root = layout;
        Content = layout;

        MouseDoubleClick += (_, e) =>
        {
            // 32 pixels roughly covers the 30-pixel header, and clicks that land inside any button
            // are ignored, so quickly clicking maximize twice does not dock back.
            if (e.GetPosition(this).Y < 32 && !IsFromButton(e.OriginalSource))
                DockBack();
        };

        Closing += (_, _) => DetachContent();
        StateChanged += (_, _) => UpdateMaximizeIcon();

        // StateChanged fires only on changes, so this sets the icon for the starting state.
        UpdateMaximizeIcon();
    }

    /// <summary>Tách nội dung ra khỏi Grid trước khi retab / đóng cửa sổ float.</summary>
    private void DetachContent()
    {
        if (_dock != null)
        {
            // Clearing the dock's slots first releases the content and header from the
            // DockingManager, which is kept only as long as this window.
            if (_dock.EditorArea.Content == _content) _dock.EditorArea.Content = null;
            if (_content is IEditorTabHeaderProvider provider && provider.HeaderContent != null
                && _dock.HeaderArea.Content == provider.HeaderContent)
                _dock.HeaderArea.Content = null;
        }
        if (_root != null)
        {
            // Removes whatever the constructor placed in row 1: the dock when a view model was
            // given, otherwise the content itself. Clearing _root makes later calls skip this
            // step.
            UIElement layer = (UIElement)_dock ?? _content;
            _root.Children.Remove(layer);
            _root = null;
        }
    }

    private void DockBack()
    {
        // DockBack can be reached from both the back button and a header double-click, so it runs
        // once.
        if (_dockBackDone) return;
        _dockBackDone = true;
        DetachContent();
        RequestDockBack?.Invoke(_tab);
        Close();
    }

    private static bool IsFromButton(object source)
    {
        // Walks visual parents, or logical parents for non-visual elements such as text runs,
        // until a button is found or the root is passed.
        for (var d = source as DependencyObject; d != null;
             d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            if (d is System.Windows.Controls.Primitives.ButtonBase) return true;
        return false;
    }

    private void ToggleMaximize()
    {
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void UpdateMaximizeIcon()
    {
        if (_maximizeBtn == null) return;
        // The button style draws its icon from Tag, so the geometry switches between the restore
        // and maximize shapes.
        _maximizeBtn.Tag = Application.Current.Resources[
            WindowState == WindowState.Maximized ? "GeoMaxToMin" : "GeoMinToMax"];
    }

    private static Button MakeIconBtn(string geoResourceKey, string styleResourceKey)
    {
        var btn = new Button();
        if (Application.Current.Resources[styleResourceKey] is Style style)
            btn.Style = style;
        // A missing style or geometry resource leaves the button with the default style or a null
        // Tag.
        if (Application.Current.Resources[geoResourceKey] is object geo)
            btn.Tag = geo;
        return btn;
    }
}
