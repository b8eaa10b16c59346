/*
 * A WPF dialog that previews proposed links between estimate rows and Gantt tasks, lets the user
 * pick which ones to apply, and then applies them through the integration hub. Once the window has
 * loaded, RegenerateSuggestions asks LinkSuggestionService for suggestions, binds them to the
 * grid, and refreshes the stats and footer. Any change to WillApply, whether from a row checkbox
 * or a bulk selection button, ends in UpdateFooter. Applying stores the result in AppliedResult
 * and closes the dialog with DialogResult true.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Estimate
{
    public partial class AutoLinkPreviewDialog : Window
    {
        private readonly EstimateProject _estProject;
        private readonly GanttProject _ganttProject;
        private readonly Bim5dIntegrationHub _hub;
        /// <summary>
        /// True only while suggestions are being rebuilt. ChkApply_Click and ChkOverride_Click
        /// ignore clicks raised during that time, so a rebuild cannot start another rebuild.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// Stays null unless BtnApply_Click applies links, so callers should read it only after the
        /// dialog returns true.
        /// </summary>
        public ApplyResult? AppliedResult { get; private set; }

        private ObservableCollection<LinkSuggestion> _suggestions = new ObservableCollection<LinkSuggestion>();

        public AutoLinkPreviewDialog(EstimateProject estProject, GanttProject ganttProject, Bim5dIntegrationHub hub)
        {
            _estProject = estProject ?? throw new ArgumentNullException(nameof(estProject));
            _ganttProject = ganttProject ?? throw new ArgumentNullException(nameof(ganttProject));
            _hub = hub ?? throw new ArgumentNullException(nameof(hub));

            InitializeComponent();

            // Khởi tạo an toàn sau khi UI đã render
            Loaded += (_, _) => RegenerateSuggestions();
        }

        private void RegenerateSuggestions()
        {
            _isLoading = true;
            try
            {
                // IncludeLinkedItems follows the override checkbox, so toggling that checkbox
                // re-runs matching with already linked rows included. The auto-apply threshold of
                // 70 matches the cutoff used by BtnSelectHighConfidence_Click.
                var options = new LinkSuggestionOptions
                {
                    IncludeLinkedItems = ChkOverride.IsChecked == true,
                    FuzzyThreshold = 50,
                    AutoApplyThreshold = 70
                };

                var list = LinkSuggestionService.Instance.Suggest(_estProject, _ganttProject, options);
                _suggestions = new ObservableCollection<LinkSuggestion>(list);

                foreach (var item in _suggestions)
                {
                    if (item == null) continue;
                    // This subscription is what makes ticking a single row update the footer
                    // count.
                    item.PropertyChanged += OnSuggestionPropertyChanged;
                }
                DgSuggestions.ItemsSource = _suggestions;
                UpdateStats();
                UpdateFooter();
            }
            finally
            {
                _isLoading = false;
            }
        }

        private void OnSuggestionPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LinkSuggestion.WillApply))
                UpdateFooter();
        }

        private void UpdateStats()
        {
            int exact = _suggestions.Count(s => s.Reason == MatchReason.NormCodeExact);
            int fuzzy = _suggestions.Count(s => s.Reason == MatchReason.NameFuzzy);
            int none = _suggestions.Count(s => s.Reason == MatchReason.NoMatch);

            TxtStats.Text = $"Đã phân tích {_suggestions.Count} dòng dự toán: {exact} khớp Mã hiệu • {fuzzy} tên gần đúng • {none} không tìm thấy task phù hợp";
        }

        private void UpdateFooter()
        {
            // For example, 12 ticked rows out of 40 show "12/40" and the button label "Áp dụng 12
            // link". With zero rows ticked, the button is disabled.
            int count = _suggestions.Count(s => s.WillApply);
            TxtFooterInfo.Text = $"{count}/{_suggestions.Count} dòng được chọn để áp dụng";
            BtnApply.IsEnabled = count > 0;
            BtnApply.Content = count > 0 ? $"✅ Áp dụng {count} link" : "✅ Áp dụng";
        }

        private void ChkApply_Click(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            UpdateFooter();
        }

        private void ChkOverride_Click(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            RegenerateSuggestions();
        }

        private void BtnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Only rows that have a suggestion get ticked. Rows without one keep whatever state
            // they already had.
            foreach (var s in _suggestions)
                if (s.HasSuggestion)
                    s.WillApply = true;
            DgSuggestions.Items.Refresh();
            UpdateFooter();
        }

        private void BtnUnselectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var s in _suggestions)
                s.WillApply = false;
            DgSuggestions.Items.Refresh();
            UpdateFooter();
        }

        private void BtnSelectHighConfidence_Click(object sender, RoutedEventArgs e)
        {
            foreach (var s in _suggestions)
                s.WillApply = s.HasSuggestion && s.Confidence >= 70;
            DgSuggestions.Items.Refresh();
            UpdateFooter();
        }

        private void BtnSelectExactOnly_Click(object sender, RoutedEventArgs e)
        {
            foreach (var s in _suggestions)
                s.WillApply = s.Reason == MatchReason.NormCodeExact;
            DgSuggestions.Items.Refresh();
            UpdateFooter();
        }

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            if (_suggestions.Count(s => s.WillApply) == 0) return;

            int overrideCount = _suggestions.Count(s => s.WillApply && s.IsOverride);
            // Override rows replace an existing link, so a Yes/No warning runs first with No as
            // the default. Any answer other than Yes returns before anything is applied.
            if (overrideCount > 0)
            {
                if (BTMessage.Show($"Có {overrideCount} dòng sẽ ghi đè link cũ. Tiếp tục?", "Xác nhận ghi đè", MessageButtons.YesNo, MessageInfo.Warning, MessageResult.No) != MessageResult.Yes)
                    return;
            }

            AppliedResult = LinkSuggestionService.Instance.Apply(_suggestions, _hub);
            BTMessage.Show(AppliedResult.Summary, "Hoàn tất", MessageButtons.OK, MessageInfo.Success, MessageResult.None);

            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
