/*
 * Holds the property panel's state for the current selection and rebuilds it from JSON. LoadFromJs
 * flattens a group-to-name-to-value object into ScheduleField entries, skipping blank values and
 * looking up units. It then tries to build editable rows for the object's kind and falls back to
 * read-only rows made from the same fields. It also builds a TypeSel and a grouped collection
 * view, which the filter command narrows by property name. Clear resets everything to an empty
 * selection. Listeners react to the EditRows, ReadRows and TypeSel notifications and read
 * EditScope, which raises none, so EditScope is assigned before those properties.
 */
using GalvoFen.Commands;
using GalvoFen.Marks;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using GalvoFen.Anim4D;
using GalvoFen.Coord;
using GalvoFen.Schedules;
using GalvoFen.Terrain;
using GalvoFen.Types;
using GalvoFen.ViewModels;
using GalvoFen.ViewProps;

namespace GalvoFen
{
    public class PropertyVM : BaseViewModel
    {
        public ICommand HelpCommand { get; set; } // Hàm xử lý hội thoại trợ giúp

        private string _PropertyFilter;
        public string PropertyFilter
        {
            get { return _PropertyFilter; }
            set
            {
                _PropertyFilter = value;
                OnPropertyChanged(nameof(PropertyFilter));
            }
        }

        private ICollectionView _PropertyItemsSource;
        public ICollectionView PropertyItemsSource
        {
            get { return _PropertyItemsSource; }
            set
            {
                _PropertyItemsSource = value;
                OnPropertyChanged(nameof(PropertyItemsSource));
            }
        }

        public ICommand PropertyFilterTextChanged { get; set; }

        /// <summary>
        /// The collection behind PropertyItemsSource; Clear and LoadFromJs each replace it with a
        /// new one.
        /// </summary>
        private ObservableCollection<ScheduleField> ListProperty;

        private string _SelectionName;
        public string SelectionName
        {
            get { return _SelectionName; }
            set
            {
                _SelectionName = value;
                OnPropertyChanged(nameof(SelectionName));
            }
        }
        private int _SelectionCount;
        public int SelectionCount
        {
            get { return _SelectionCount; }
            set { SetProperty(ref _SelectionCount, value); }
        }

        /// <summary>Hàng xem/sửa của element vừa chọn; null → dùng ReadRows.</summary>
        private List<ViewPropRow> _editRows;
        public List<ViewPropRow> EditRows
        {
            get { return _editRows; }
            private set { _editRows = value; OnPropertyChanged(nameof(EditRows)); }
        }
        /// <summary>Hàng chỉ-đọc khi không có EditRows</summary>
        private List<ViewPropRow> _readRows;
        public List<ViewPropRow> ReadRows
        {
            get { return _readRows; }
            private set { _readRows = value; OnPropertyChanged(nameof(ReadRows)); }
        }
        /// <summary>Scope của EditRows</summary>
        public string EditScope { get; private set; } = "";
        /// <summary>Bộ chọn loại (null = không có)</summary>
        private TypeSel _typeSel;
        public TypeSel TypeSel
        {
            get { return _typeSel; }
            private set { _typeSel = value; OnPropertyChanged(nameof(TypeSel)); }
        }

        public PropertyVM() : base()
        {
            HelpCommand = new RelayCommand<object>((p) => { Process.Start(new ProcessStartInfo(HelpURL.HelpProperty) { UseShellExecute = true }); });
            // Before Clear or LoadFromJs has run, PropertyItemsSource is null and the command only
            // stores the text. An empty text removes the filter so every field shows again, and
            // Refresh re-evaluates the view either way.
            PropertyFilterTextChanged = new RelayCommand<TextBox>((p) =>
            {
                // Lệnh FILTER: Lọc theo tên thuộc tính
                PropertyFilter = p.Text;
                if (PropertyItemsSource == null) return;
                if (string.IsNullOrEmpty(PropertyFilter))
                    PropertyItemsSource.Filter = null;
                else
                    PropertyItemsSource.Filter = FilterProperty;
                PropertyItemsSource.Refresh();
            });
        }
        private bool FilterProperty(object obj)
        {
            var en = obj as ScheduleField;
            // string.Contains is ordinal and case-sensitive, so the filter "wall" does not match a
            // property named "Width Wall" unless the casing agrees.
            return en != null && en.Name.Contains(PropertyFilter);
        }

        /// <summary>
        /// Resets to an empty selection: both row lists become null, so a listener like PropertyUC
        /// falls back to its own empty rows and gets a null type selector.
        /// </summary>
        public void Clear()
        {
            SelectionName = "No selection";
            SelectionCount = 0;
            ListProperty = new ObservableCollection<ScheduleField>();
            // EditScope raises no notification, so it is set before the notifying properties that
            // make listeners re-read it.
            EditScope = "";
            TypeSel = null;
            ReadRows = null;
            EditRows = null;
            PropertyItemsSource = CollectionViewSource.GetDefaultView(ListProperty);
        }
        /// <summary>
        /// data must be a JSON object whose members are themselves objects, because EnumerateObject
        /// throws InvalidOperationException on any other kind; units and edit are optional.
        /// </summary>
        public void LoadFromJs(JsonElement data, string elementName, JsonElement? units = null, JsonElement? edit = null)
        {
            ObservableCollection<ScheduleField> propertyList = new ObservableCollection<ScheduleField> { };
            // data: thuộc tính theo nhóm; units: đơn vị theo nhóm và tên thuộc tính
            foreach (var item in data.EnumerateObject())
            {
                foreach (var item2 in item.Value.EnumerateObject())
                {
                    // Strings are taken as their value; numbers, objects and arrays come out as
                    // their JSON text, so the number 12.50 stays "12.50".
                    var basicPropertyValue = item2.Value.ValueKind == JsonValueKind.String ? item2.Value.GetString() ?? "" : item2.Value.ToString();
                    // Blank values are dropped, so they appear in neither the grouped list nor the
                    // read-only rows.
                    if (!string.IsNullOrWhiteSpace(basicPropertyValue))
                    {
                        propertyList.Add(new ScheduleField
                        {
                            Group = item.Name,
                            Name = item2.Name,
                            Value = basicPropertyValue,
                            Unit = GetUnit(units, item.Name, item2.Name)
                        });
                    }
                }
            }
            // Có dữ liệu sửa → dựng hàng sửa theo loại đối tượng; ngược lại dùng hàng chỉ-đọc.
            List<ViewPropRow> editRows = null;
            string editScope = "";
            // Edit rows are attempted only when edit is a JSON object. The kind checks run in
            // order and the first match wins, with SiteProps taking any object the others reject.
            if (edit is { ValueKind: JsonValueKind.Object } ed)
            {
                // Any exception while building edit rows falls back to read-only rows, and the
                // message is written to standard error.
                try
                {
                    if (CoordPointProps.Is(ed)) (editRows, editScope) = CoordPointProps.Rows(ed, data);
                    else if (ElementProps.Is(ed)) (editRows, editScope) = ElementProps.Rows(ed, data);
                    else if (IsTerrain(ed)) (editRows, editScope) = TerrainProps.Rows(ed, data);
                    else (editRows, editScope) = SiteProps.Rows(ed, data);
                }
                catch (Exception ex) { editRows = null; editScope = ""; Console.Error.WriteLine("[property.edit] " + ex.Message); }
            }
            TypeSel type = null;
            // TypeSelBuilder gets the raw nullable edit value; if it throws, TypeSel stays null
            // and no type selector is shown.
            try { type = TypeSelBuilder.From(edit, data); }
            catch (Exception ex) { Console.Error.WriteLine("[property.type] " + ex.Message); }
            TypeSel = type;
            // Assigned before ReadRows and EditRows notify, so a listener reading EditScope on
            // those changes sees the new scope.
            EditScope = editScope;
            List<ViewPropRow> readRows = null;
            // Read-only rows are built only when there are no edit rows, so after a load exactly
            // one of ReadRows and EditRows is non-null.
            if (editRows == null)
            {
                readRows = new List<ViewPropRow>(propertyList.Count);
                int n = 0;
                // Keys follow list order, "ro.0", "ro.1" and so on; the invariant culture keeps
                // the digits plain. Nulls are replaced by empty strings.
                foreach (var f in propertyList)
                    readRows.Add(new ViewPropRow
                    {
                        Key = "ro." + n++.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        Group = f.Group ?? "", Name = f.Name ?? "", Kind = "val",
                        Unit = f.Unit ?? "", Text = f.Value ?? ""
                    });
            }
            ReadRows = readRows;
            // EditRows is set last, so its notification lets a listener see the final pair of
            // lists; the ReadRows notification just before can still meet the previous EditRows.
            EditRows = editRows;
            SelectionName = elementName;
            // A load always describes a single element.
            SelectionCount = 1;
            ListProperty = propertyList;
            // Each load creates a new collection, so this is a new default view, and it carries no
            // filter from an earlier view.
            ICollectionView itemSourceList = CollectionViewSource.GetDefaultView(propertyList); //  tạo CollectioView hiển thị nhóm 
            itemSourceList.GroupDescriptions.Clear();
            // Groups the list by ScheduleField.Group, which is the name of the outer JSON member.
            itemSourceList.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
            PropertyItemsSource = itemSourceList;
        }

        /// <summary>Dữ liệu sửa có src="terrain" → bảng thuộc tính địa hình.</summary>
        private static bool IsTerrain(JsonElement ed) =>
            ed.TryGetProperty("src", out var s) && s.ValueKind == JsonValueKind.String && s.GetString() == "terrain";

        /// <summary>Dựng lại TypeSel khi nó theo bộ Type, để các bảng gắn vào cập nhật ngay.</summary>
        public void RefreshTypeSel()
        {
            // Only a TypeSel that follows types is rebuilt; the assignment raises the TypeSel
            // notification, which makes PropertyUC resync its type selector.
            var cur = _typeSel;
            if (cur == null || !TypeSelBuilder.FollowsTypes(cur)) return;
            TypeSel = TypeSelBuilder.Rebuild(cur);
        }

        // Đơn vị hiển thị theo từng pset: units = { TenPropertySet: { TenProperty: Unit } }.
        private static string GetUnit(JsonElement? units, string pset, string prop)
        {
            // Any missing or wrongly typed level yields "". With units =
            // {"Pset_Wall":{"Width":"mm"}}, asking for Pset_Wall and Width gives "mm", and asking
            // for Height gives "".
            if (units is not { ValueKind: JsonValueKind.Object } u) return "";
            if (!u.TryGetProperty(pset, out var ps) || ps.ValueKind != JsonValueKind.Object) return "";
            if (!ps.TryGetProperty(prop, out var us) || us.ValueKind != JsonValueKind.String) return "";
            return us.GetString() ?? "";
        }
    }
}
