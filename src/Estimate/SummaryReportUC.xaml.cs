/*
 * Code-behind for a report switcher. A navigation list picks one of nine embedded report views by
 * the string Tag of the selected item, and ShowView makes only that view visible, or a placeholder
 * for an unrecognised key. Selections made before the control has loaded are remembered in
 * _pendingKey and applied in OnLoaded.
 */
using GalvoFen.Models;
using System.Windows;
using System.Windows.Controls;

namespace GalvoFen.Estimate
{
    public partial class SummaryReportUC : UserControl
    {
        /// <summary>
        /// Last requested view key. It starts at "muc" so that a view is shown on load even when
        /// nothing has been selected.
        /// </summary>
        private string _pendingKey = "muc";
        /// <summary>
        /// Set once in OnLoaded. Until then, selections are only recorded.
        /// </summary>
        private bool _ready;

        public SummaryReportUC()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _ready = true;
            ShowView(_pendingKey);
        }

        private void NavRail_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (NavRail.SelectedItem is ListBoxItem item && item.Tag is string key)
            {
                _pendingKey = key;
                if (!_ready) return;
                ShowView(key);
            }
        }

        private void ShowView(string key)
        {
            // If the control has not loaded yet, or any named element is still null, the key is
            // stored for later and the tree is left alone.
            if (!_ready ||
                ViewMuc == null || ViewCt == null || ViewUnitPrice == null ||
                ViewBid == null || ViewBidSummary == null || ViewEscalation == null ||
                ViewConstructionPackage == null || ViewEquipmentPackage == null || ViewTotalInvestment == null ||
                PlaceholderPanel == null)
            {
                _pendingKey = key;
                return;
            }

            bool muc = key == "muc";
            bool ct = key == "ct";
            bool dgct = key == "dgct";
            bool duthau = key == "duthau";
            bool thduthau = key == "thduthau";
            bool truotgia = key == "truotgia";
            bool goithauxd = key == "goithauxd";
            bool goithautb = key == "goithautb";
            bool tmdt = key == "tmdt";
            // Each known key turns on exactly one view. For example, "duthau" shows only ViewBid
            // and collapses the other eight views and the placeholder. Any other key collapses all
            // nine views and shows the placeholder.
            bool routed = muc || ct || dgct || duthau || thduthau
                          || truotgia || goithauxd || goithautb || tmdt;

            ViewMuc.Visibility = muc ? Visibility.Visible : Visibility.Collapsed;
            ViewCt.Visibility = ct ? Visibility.Visible : Visibility.Collapsed;
            ViewUnitPrice.Visibility = dgct ? Visibility.Visible : Visibility.Collapsed;
            ViewBid.Visibility = duthau ? Visibility.Visible : Visibility.Collapsed;
            ViewBidSummary.Visibility = thduthau ? Visibility.Visible : Visibility.Collapsed;
            ViewEscalation.Visibility = truotgia ? Visibility.Visible : Visibility.Collapsed;
            ViewConstructionPackage.Visibility = goithauxd ? Visibility.Visible : Visibility.Collapsed;
            ViewEquipmentPackage.Visibility = goithautb ? Visibility.Visible : Visibility.Collapsed;
            ViewTotalInvestment.Visibility = tmdt ? Visibility.Visible : Visibility.Collapsed;
            PlaceholderPanel.Visibility = routed ? Visibility.Collapsed : Visibility.Visible;

            if (!routed && PlaceholderTitle != null) PlaceholderTitle.Text = "Mục không xác định";
        }
    }
}
