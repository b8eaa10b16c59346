/*
 * Pairs a content element with a header in a two-row wrapper grid, and carries the docking state
 * that other code reads and writes: current and last docked position, floating window, visibility,
 * group and last height ratio. The header turns a press followed by more than 4 pixels of movement
 * into a BeginDrag event, and forwards its close button to the panel's CloseRequested event.
 * GetContentForFloat moves the content out of the wrapper and RestoreContent puts it back. The
 * wrapper's child count, header alone or header plus content, records which of the two states it
 * is in, so the calls must alternate.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalvoFen.Models;

namespace GalvoFen.Controls
{
    public class DockablePanel
    {
        public string Id { get; }
        public string Title { get; }
        public string Icon { get; }
        public DockPosition CurrentPosition { get; set; }
        public DockPosition LastDockedPosition { get; set; }
        public Window? FloatingWindow { get; set; }
        public bool IsVisible { get; set; } = true;
        public PanelHeader Header { get; }
        public Grid PanelWrapper { get; }

        public string Group { get; set; } = "";
        public double LastHeightRatio { get; set; } = 1.0;

        // Mở: content UIElement được truyền trực tiếp tham chiếu, sẽ được
        // tái cấu trúc trong wrapper Grid (header hàng trên, content hàng dưới).
        private readonly UIElement _originalContent;
        /// <summary>
        /// Raised when the header's close button is clicked; this class leaves the response to
        /// subscribers.
        /// </summary>
        public event Action? CloseRequested;

        public DockablePanel(string id, string title, string icon, UIElement content,
                             DockPosition position)
        {
            Id = id;
            Title = title;
            Icon = icon;
            CurrentPosition = position;
            _originalContent = content;

            // The header gets a back-reference so its drag events can report which panel is being
            // moved.
            Header = new PanelHeader(this, title, icon);
            Header.CloseClicked += () => CloseRequested?.Invoke();

            PanelWrapper = new Grid();
            // An Auto row sized to the header sits above a star row, and the content fills the
            // remaining height.
            PanelWrapper.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            PanelWrapper.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(Header, 0);
            PanelWrapper.Children.Add(Header);
            // Content goes straight into the wrapper, so it must not already have a parent,
            // because WPF throws when an element gets a second parent.
            Grid.SetRow(content, 1);
            PanelWrapper.Children.Add(content);
        }

        // Tách content ra khỏi wrapper trước khi chuyển sang floating window (tránh parent còn lại)
        public UIElement GetContentForFloat()
        {
            // Index 1 holds the content because the header was added first. Removing it frees the
            // element to be parented by a floating window. If the content is already out, the
            // stored original reference is returned instead, wherever it now lives.
            if (PanelWrapper.Children.Count > 1)
            {
                var c = PanelWrapper.Children[1] as UIElement;
                PanelWrapper.Children.RemoveAt(1);
                return c!;
            }
            return _originalContent;
        }

        // Trả lại content cho wrapper khi neo lại sau khi thả chuột
        public void RestoreContent(UIElement content)
        {
            // Re-adds only when the wrapper holds just the header, so a second restore adds
            // nothing. The content must already be detached from its floating host.
            if (PanelWrapper.Children.Count == 1)
            {
                Grid.SetRow(content, 1);
                PanelWrapper.Children.Add(content);
            }
        }
    }

    /// <summary>
    /// Header strip with an icon badge, a trimmed title and a close button; it turns a left-button
    /// press followed by movement into a BeginDrag event for its owning panel.
    /// </summary>
    public class PanelHeader : Border
    {
        /// <summary>
        /// _down is true while a press that started here is in progress, _downPt is that press
        /// point in header coordinates, and _armed is true once BeginDrag has fired for the press.
        /// </summary>
        private bool _down;
        private Point _downPt;
        private bool _armed;

        private static readonly SolidColorBrush BgNormal = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
        private static readonly SolidColorBrush BgHover  = new SolidColorBrush(Color.FromRgb(0xF5, 0xF8, 0xFB));
        private static readonly SolidColorBrush LineBrush = new SolidColorBrush(Color.FromRgb(0xE6, 0xEC, 0xF2));

        public DockablePanel Owner { get; }
        public event Action<DockablePanel>? BeginDrag;
        public event Action<DockablePanel, Point>? MoveDrag;
        public event Action<DockablePanel, Point>? EndDrag;
        public event Action? CloseClicked;

        public PanelHeader(DockablePanel owner, string title, string icon)
        {
            Owner = owner;

            Background = BgNormal;
            Padding = new Thickness(8, 5, 5, 5);
            Cursor = Cursors.SizeAll;
            BorderBrush = LineBrush;
            BorderThickness = new Thickness(0, 0, 0, 1);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Icon badge + title
            var sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var iconBadge = new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(6),
                Margin = new Thickness(0, 0, 8, 0),
                Background = new SolidColorBrush(Color.FromRgb(0xEA, 0xF3, 0xFB)),
                Child = new System.Windows.Controls.TextBlock
                {
                    Text = icon, FontSize = 11.5,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x0F, 0x48, 0x7E)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                }
            };
            sp.Children.Add(iconBadge);
            var lbl = new System.Windows.Controls.TextBlock
            {
                Text = title,
                Foreground = new SolidColorBrush(Color.FromRgb(0x1E, 0x2A, 0x36)),
                FontSize = 12.5,
                FontWeight = System.Windows.FontWeights.SemiBold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            sp.Children.Add(lbl);
            Grid.SetColumn(sp, 0);
            grid.Children.Add(sp);

            // Close button
            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal };
            Grid.SetColumn(btnPanel, 1);

            var close = MakeBtn("✕", "Ẩn panel");
            close.Click += (_, _) => CloseClicked?.Invoke();
            btnPanel.Children.Add(close);

            grid.Children.Add(btnPanel);
            Child = grid;

            // Drag logic: require minimum movement before firing BeginDrag
            MouseLeftButtonDown += (_, e) =>
            {
                _down = true;
                _armed = false;
                _downPt = e.GetPosition(this);
                // Capture keeps move events arriving even after the pointer leaves the header, so
                // the threshold can be measured while the button is held.
                CaptureMouse();
            };
            MouseMove += (_, e) =>
            {
                // Moves count only during a press, before a drag has started, and while the left
                // button is still down.
                if (!_down || _armed || e.LeftButton != MouseButtonState.Pressed) return;
                var pos = e.GetPosition(this);
                // Either axis must move more than 4 pixels: a press at (10,10) then a move to
                // (13,15) starts a drag because dy is 5, while a move to (14,14) does not because
                // 4 is not greater than 4.
                if (Math.Abs(pos.X - _downPt.X) > 4 || Math.Abs(pos.Y - _downPt.Y) > 4)
                {
                    _armed = true;
                    // Capture is released before BeginDrag so the drag handler can manage the
                    // pointer. Releasing it raises LostMouseCapture, which clears _down, while
                    // _armed stays true until the next press.
                    ReleaseMouseCapture();
                    Background = BgNormal;
                    BeginDrag?.Invoke(Owner);
                }
            };
            MouseLeftButtonUp += (_, _) =>
            {
                _down = false;
                ReleaseMouseCapture();
                Background = BgNormal;
            };
            MouseEnter += (_, _) => Background = BgHover;
            // While _armed is set after a drag has begun, leaving the header skips this background
            // reset.
            MouseLeave += (_, _) => { if (!_armed) Background = BgNormal; };
            // Losing capture by any path, including the releases above or another element taking
            // it, ends the press.
            LostMouseCapture += (_, _) => { _down = false; Background = BgNormal; };
        }

        /// <summary>
        /// Builds a flat 24x24 glyph button. When the application defines a PnlIconButton style,
        /// that style supplies the look; otherwise hover colouring is wired up by hand.
        /// </summary>
        private static Button MakeBtn(string text, string tip)
        {
            var btn = new Button
            {
                Content = text,
                ToolTip = tip,
                Width = 24, Height = 24,
                FontSize = 11,
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0x97, 0xA8)),
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Padding = new Thickness(0),
            };
            // Áp style chuẩn nếu có
            var style = System.Windows.Application.Current?.TryFindResource("PnlIconButton") as Style;
            if (style != null)
            {
                btn.Style = style;
                btn.Width = 24;
                btn.Height = 24;
                // Removing the local foreground lets the style's foreground apply, because a local
                // value would take precedence over the style.
                btn.ClearValue(System.Windows.Controls.Control.ForegroundProperty);
            }
            else
            {
                btn.MouseEnter += (_, _) =>
                    btn.Background = new SolidColorBrush(Color.FromRgb(0xEA, 0xF1, 0xF8));
                btn.MouseLeave += (_, _) =>
                    btn.Background = System.Windows.Media.Brushes.Transparent;
            }
            return btn;
        }
    }
}
