/*
 * Draws one rounded drop-target tile for a dock position, with an arrow glyph above a label, and
 * switches between a dim gray and a bright blue look through IsHighlighted.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalvoFen.Models;

namespace GalvoFen.Controls
{
    public class DropZoneIndicator : Border
    {
        public DockPosition TargetPosition { get; }
        private bool _highlighted;

        /// <summary>
        /// Each set builds new brushes: highlighted is blue at alpha 220 with a bright blue border,
        /// and not highlighted is dark gray at alpha 180 with a gray border.
        /// </summary>
        public bool IsHighlighted
        {
            get => _highlighted;
            set
            {
                _highlighted = value;
                Background = value
                    ? new SolidColorBrush(Color.FromArgb(220, 0, 122, 204))
                    : new SolidColorBrush(Color.FromArgb(180, 50, 50, 55));
                BorderBrush = value
                    ? new SolidColorBrush(Color.FromRgb(0, 160, 255))
                    : new SolidColorBrush(Color.FromRgb(100, 100, 115));
            }
        }

        public DropZoneIndicator(DockPosition pos)
        {
            TargetPosition = pos;
            CornerRadius = new CornerRadius(8);
            BorderThickness = new Thickness(2);
            // Because the tile is invisible to hit testing, pointer events pass through to
            // whatever lies beneath it, so highlighting has to be set by the caller.
            IsHitTestVisible = false;
            // Assigning through the setter gives the tile its initial unhighlighted brushes.
            IsHighlighted = false;

            // Any position value outside the four listed falls to the last arm and is labelled
            // Float.
            var (arrow, label) = pos switch
            {
                DockPosition.Left => ("◀", "Left"),
                DockPosition.Right => ("▶", "Right"),
                DockPosition.Bottom => ("▼", "Bottom"),
                DockPosition.Top => ("▲", "Top"),
                _ => ("⊞", "Float"),
            };

            var sp = new StackPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            sp.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = arrow,
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 20,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
            });
            sp.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = label,
                Foreground = new SolidColorBrush(Color.FromRgb(220, 220, 220)),
                FontSize = 10,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 0),
            });

            Child = sp;
        }
    }
}
