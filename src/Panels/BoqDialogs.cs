using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Models;
using GalvoFen.Schedules;
using GalvoFen.Services;

namespace GalvoFen.Panels
{
    /// <summary>Chọn mẫu BoQ (template) để tạo BoQ mới.</summary>
    public sealed class BoqTemplatePickerDialog : PanelDialog
    {
        private readonly ListBox _list;

        public BoqTemplatePickerDialog(List<BoqTemplate> templates) : base("Tạo BoQ từ mẫu", 440)
        {
            _list = AddRow("Mẫu BoQ:", new ListBox { Height = 260, DisplayMemberPath = nameof(BoqTemplate.DisplayTitle), ItemsSource = templates });
            if (templates.Count > 0) _list.SelectedIndex = 0;
            _list.MouseDoubleClick += (_, _) => { if (Accept()) DialogResult = true; };
        }

        public BoqTemplate? SelectedTemplate { get; private set; }

        protected override bool Accept()
        {
            SelectedTemplate = _list.SelectedItem as BoqTemplate;
            return SelectedTemplate != null;
        }
    }

    /// <summary>
    /// Gán nguồn khối lượng cho một dòng BoQ: bảng thống kê → nhóm (mặc định hoặc nhóm có công tác
    /// riêng) → công tác (NormMapping), đúng như BoqQuantityService đọc lại khi tính.
    /// Báo khi nguồn đã chọn đang là nguồn của dòng khác.
    /// </summary>
    public sealed class BoqSourceRefDialog : PanelDialog
    {
        private readonly BoqLineItem _item;
        private readonly List<BoqLineItem> _lines;
        private readonly ComboBox _schedule, _group, _recipe;
        private readonly TextBlock _warning;

        private sealed record Choice(string Key, string Label, object? Value)
        {
            public override string ToString() => Label;
        }

        public BoqSourceRefDialog(BoqLineItem item, IEnumerable<BoqLineItem>? lineItems) : base("Nguồn khối lượng - " + BoqPanelVM.LineLabel(item), 480)
        {
            _item = item;
            _lines = lineItems?.ToList() ?? new List<BoqLineItem>();
            _schedule = AddRow("Bảng thống kê khối lượng:", new ComboBox());
            _group = AddRow("Nhóm:", new ComboBox());
            _recipe = AddRow("Công tác:", new ComboBox());
            _warning = AddRow("", new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.DarkRed, Margin = new Thickness(0, 6, 0, 0) });

            var current = item.QuantitySourceRefs.FirstOrDefault(r => !string.IsNullOrEmpty(r.ScheduleId));
            _schedule.ItemsSource = ScheduleService.Instance.Definitions
                .Select(d => new Choice(d.Id, d.Name, d)).ToList();
            _schedule.SelectionChanged += (_, _) => FillGroups(null);
            _group.SelectionChanged += (_, _) => FillRecipes(null);
            _recipe.SelectionChanged += (_, _) => ShowDuplicate();
            _schedule.SelectedItem = ((List<Choice>)_schedule.ItemsSource).FirstOrDefault(c => c.Key == current?.ScheduleId)
                                     ?? ((List<Choice>)_schedule.ItemsSource).FirstOrDefault();
            FillGroups(current);
        }

        public BoqQuantitySourceRef? Result { get; private set; }

        private void FillGroups(BoqQuantitySourceRef? current)
        {
            var def = (_schedule.SelectedItem as Choice)?.Value as QuantityScheduleDefinition;
            var groups = new List<Choice>();
            if (def != null)
            {
                groups.Add(new Choice("", "(mặc định)", def.DefaultRecipes));
                groups.AddRange(def.RecipeGroups.Where(g => g.Value.Count > 0).Select(g => new Choice(g.Key, g.Key, g.Value)));
            }
            _group.ItemsSource = groups;
            _group.SelectedItem = groups.FirstOrDefault(g => g.Key == (current?.GroupKey ?? "")) ?? groups.FirstOrDefault();
            FillRecipes(current);
        }

        private void FillRecipes(BoqQuantitySourceRef? current)
        {
            var recipes = ((_group.SelectedItem as Choice)?.Value as List<NormMapping> ?? new List<NormMapping>())
                .Select(m => new Choice(m.Id, string.IsNullOrWhiteSpace(m.TaskName) ? m.NormCode : $"{m.NormCode} - {m.TaskName}", m)).ToList();
            _recipe.ItemsSource = recipes;
            _recipe.SelectedItem = recipes.FirstOrDefault(r => r.Key == current?.MappingId) ?? recipes.FirstOrDefault();
            ShowDuplicate();
        }

        private BoqQuantitySourceRef? Selected()
        {
            if (_schedule.SelectedItem is not Choice s || _group.SelectedItem is not Choice g || _recipe.SelectedItem is not Choice r) return null;
            var m = (NormMapping)r.Value!;
            return new BoqQuantitySourceRef { ScheduleId = s.Key, GroupKey = g.Key, MappingId = m.Id, NormCodeHint = m.NormCode, TaskNameHint = m.TaskName };
        }

        private void ShowDuplicate()
        {
            var sel = Selected();
            var users = sel == null ? new List<BoqLineItem>() : _lines
                .Where(li => li != _item && li.QuantitySourceRefs.Any(x => BoqPanelVM.SourceKey(x) == BoqPanelVM.SourceKey(sel)))
                .ToList();
            _warning.Text = users.Count == 0 ? ""
                : "Nguồn này đang là nguồn của dòng " + string.Join(", ", users.Take(8).Select(BoqPanelVM.LineLabel)) + " - khối lượng sẽ bị tính nhiều lần.";
        }

        protected override bool Accept()
        {
            Result = Selected();
            if (Result != null) return true;
            BTMessage.Show(this, "Chọn bảng thống kê, nhóm và công tác làm nguồn khối lượng.", Title, MessageButtons.OK, MessageInfo.Information);
            return false;
        }
    }
}
