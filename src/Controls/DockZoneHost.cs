/*
 * Keeps an ordered list of dockable panels for one docked zone and lays them out in a single grid.
 * A Bottom zone places them side by side in columns, and every other position stacks them in rows.
 * Adding or removing a panel updates the list, shows or collapses the host, and rebuilds the whole
 * grid, so star sizes set by splitter drags or SetPanelHeightRatio go back to equal weights after
 * each change. Panels sit on even tracks, with 4-pixel splitters on the odd tracks between them,
 * which is why the ratio methods map panel index i to track i*2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalvoFen.Models;

namespace GalvoFen.Controls
{
    public class DockZoneHost : Border
    {
        /// <summary>
        /// Order in this list is the layout order: the panel at index i goes on grid track i*2.
        /// </summary>
        private readonly List<DockablePanel> _panels;
        private readonly Grid _innerGrid;
        /// <summary>
        /// Static, so one brush instance is shared by the splitters of every host.
        /// </summary>
        private static readonly SolidColorBrush SplitterBrush =
            new SolidColorBrush(Color.FromRgb(0x3F, 0x3F, 0x46));

        public DockPosition Position { get; }
        public bool HasPanels => _panels.Count > 0;

        public DockZoneHost(DockPosition pos)
        {
            _panels = new List<DockablePanel>();
            Position = pos;
            Background = new SolidColorBrush(Color.FromRgb(0x25, 0x25, 0x26));
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x3F, 0x3F, 0x46));
            // Draws a 1-pixel edge on a single side: a Right zone gets a left edge, Bottom a top
            // edge and Left a right edge, while any other position gets no border.
            BorderThickness = pos switch
            {
                DockPosition.Right => new Thickness(1, 0, 0, 0),
                DockPosition.Bottom => new Thickness(0, 1, 0, 0),
                DockPosition.Left => new Thickness(0, 0, 1, 0),
                _ => new Thickness(0),
            };
            // Starts collapsed and becomes visible when the first panel is added.
            Visibility = Visibility.Collapsed;
            _innerGrid = new Grid();
            Child = _innerGrid;
        }

        public void AddPanel(DockablePanel panel)
        {
            // A repeated add is ignored, so a wrapper is never placed twice in the grid.
            if (_panels.Contains(panel)) return;
            _panels.Add(panel);
            Visibility = Visibility.Visible;
            Rebuild();
        }

        public void RemovePanel(DockablePanel panel)
        {
            // A panel that is not in this host leaves everything unchanged.
            if (!_panels.Remove(panel)) return;

            // Detaches the wrapper from the container that holds it, whether a Panel such as this
            // host's grid or a Decorator such as a Border, so it can be given a new parent; any
            // other kind of parent is left as is.
            if (panel.PanelWrapper.Parent is Panel p)
                p.Children.Remove(panel.PanelWrapper);
            else if (panel.PanelWrapper.Parent is Decorator dec)
                dec.Child = null;

            if (!HasPanels)
                Visibility = Visibility.Collapsed;
            Rebuild();
        }

        // Ratio của panel này so với tổng không gian trên trục chính (chiều dọc nếu Bottom, chiều ngang nếu Left/Right)
        public double GetPanelHeightRatio(DockablePanel panel)
        {
            // Returns 1.0 for a panel not in this host, a grid with no tracks, or a zero star
            // total. Example: a Bottom zone with stars 1, 2, 1 has columns [1*, 4px, 2*, 4px, 1*];
            // the pixel splitter columns are left out of the sum, so panel 1 reads column 2 and
            // gets 2/4 = 0.5.
            int idx = _panels.IndexOf(panel);
            if (idx < 0) return 1.0;

            if (Position == DockPosition.Bottom)
            {
                if (_innerGrid.ColumnDefinitions.Count == 0) return 1.0;
                double sumS = _innerGrid.ColumnDefinitions
                    .Where(c => c.Width.IsStar).Sum(c => c.Width.Value);
                if (sumS <= 0) return 1.0;
                int ci = idx * 2;
                return ci < _innerGrid.ColumnDefinitions.Count
                    ? _innerGrid.ColumnDefinitions[ci].Width.Value / sumS
                    : 1.0;
            }
            else
            {
                if (_innerGrid.RowDefinitions.Count == 0) return 1.0;
                double sumS = _innerGrid.RowDefinitions
                    .Where(r => r.Height.IsStar).Sum(r => r.Height.Value);
                if (sumS <= 0) return 1.0;
                int ri = idx * 2;
                return ri < _innerGrid.RowDefinitions.Count
                    ? _innerGrid.RowDefinitions[ri].Height.Value / sumS
                    : 1.0;
            }
        }

        // Đặt ratio cho panel này (scale tương đối giữa các star sizes)
        public void SetPanelHeightRatio(DockablePanel panel, double ratio)
        {
            // Ignores unknown panels and non-positive ratios. The value is written as a raw star
            // weight and is not scaled against the others, so setting 0.5 on one of three 1*
            // panels gives it 0.5/2.5 = 0.2 of the space. The next Rebuild resets it to 1*.
            int idx = _panels.IndexOf(panel);
            if (idx < 0 || ratio <= 0) return;

            if (Position == DockPosition.Bottom)
            {
                int ci = idx * 2;
                if (ci < _innerGrid.ColumnDefinitions.Count)
                    _innerGrid.ColumnDefinitions[ci].Width = new GridLength(ratio, GridUnitType.Star);
            }
            else
            {
                int ri = idx * 2;
                if (ri < _innerGrid.RowDefinitions.Count)
                    _innerGrid.RowDefinitions[ri].Height = new GridLength(ratio, GridUnitType.Star);
            }
        }

        private void Rebuild()
        {
            // Clearing Children detaches every wrapper and splitter, so the wrappers can be added
            // again below; splitters are always created new.
            _innerGrid.Children.Clear();
            _innerGrid.RowDefinitions.Clear();
            _innerGrid.ColumnDefinitions.Clear();
            if (_panels.Count == 0) return;

            if (Position == DockPosition.Bottom) RebuildColumns();
            else RebuildRows();
        }

        /// <summary>
        /// Builds one star row and 2n-1 columns for n panels: each panel gets a 1* column with a
        /// 120-pixel minimum, and each gap gets a fixed 4-pixel column.
        /// </summary>
        private void RebuildColumns()
        {
            _innerGrid.RowDefinitions.Add(new RowDefinition
                { Height = new GridLength(1, GridUnitType.Star) });

            for (int i = 0; i < _panels.Count; i++)
            {
                _innerGrid.ColumnDefinitions.Add(new ColumnDefinition
                    { Width = new GridLength(1, GridUnitType.Star), MinWidth = 120 });
                Grid.SetColumn(_panels[i].PanelWrapper, i * 2);
                Grid.SetRow(_panels[i].PanelWrapper, 0);
                _innerGrid.Children.Add(_panels[i].PanelWrapper);

                // A splitter is added only between two panels, so none follows the last panel.
                if (i < _panels.Count - 1)
                {
                    _innerGrid.ColumnDefinitions.Add(new ColumnDefinition
                        { Width = new GridLength(4) });
                    // PreviousAndNext makes a drag resize only the two panel columns on either
                    // side of this splitter.
                    var sp = new GridSplitter
                    {
                        Width = 4,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                        Background = SplitterBrush,
                        Cursor = System.Windows.Input.Cursors.SizeWE,
                        ResizeDirection = GridResizeDirection.Columns,
                        ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                    };
                    Grid.SetColumn(sp, i * 2 + 1);
                    Grid.SetRow(sp, 0);
                    _innerGrid.Children.Add(sp);
                }
            }
        }

        /// <summary>
        /// Mirrors RebuildColumns on the other axis: one star column, with rows of 1* and an
        /// 80-pixel minimum for the panels, and 4-pixel rows holding vertical-resize splitters
        /// between them.
        /// </summary>
        private void RebuildRows()
        {
            _innerGrid.ColumnDefinitions.Add(new ColumnDefinition
                { Width = new GridLength(1, GridUnitType.Star) });

            for (int i = 0; i < _panels.Count; i++)
            {
                _innerGrid.RowDefinitions.Add(new RowDefinition
                    { Height = new GridLength(1, GridUnitType.Star), MinHeight = 80 });
                Grid.SetRow(_panels[i].PanelWrapper, i * 2);
                Grid.SetColumn(_panels[i].PanelWrapper, 0);
                _innerGrid.Children.Add(_panels[i].PanelWrapper);

                if (i < _panels.Count - 1)
                {
                    _innerGrid.RowDefinitions.Add(new RowDefinition
                        { Height = new GridLength(4) });
                    var sp = new GridSplitter
                    {
                        Height = 4,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        Background = SplitterBrush,
                        Cursor = System.Windows.Input.Cursors.SizeNS,
                        ResizeDirection = GridResizeDirection.Rows,
                        ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                    };
                    Grid.SetRow(sp, i * 2 + 1);
                    Grid.SetColumn(sp, 0);
                    _innerGrid.Children.Add(sp);
                }
            }
        }
    }
}
