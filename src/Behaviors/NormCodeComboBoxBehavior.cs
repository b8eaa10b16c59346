using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices; // ConditionalWeakTable
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Threading;
using GalvoFen.Estimate;        // EstimateVM (AssignNormToItem)
using GalvoFen.Models;          // NormItem, EstimateItem
using GalvoFen.Services;        // NormLibraryService.SearchByName

namespace GalvoFen.Behaviors
{
    /// <summary>
    /// Autocomplete davranışı: estimate satırındaki poz-kodu ComboBox'ına harf yazıldıkça
    /// norm kütüphanesinden ilgili pozları çeker, kullanıcı birini seçince poz
    /// satıra uygulanır (AssignNormToItem).
    ///
    /// XAML kullanımı:
    ///   &lt;ComboBox local:NormCodeComboBoxBehavior.IsEnabled="True"/&gt;
    /// </summary>
    public static class NormCodeComboBoxBehavior
    {
        /// <summary>Arama için kullanılan norm kütüphanesi (InjectNormLibrary ile atanır).</summary>
        private static NormLibraryService? _normLibrary;

        /// <summary>Bağlanan her ComboBox için davranış çalışma zamanı durumu (ConditionalWeakTable ile otomatik temizlenir).</summary>
        private static readonly ConditionalWeakTable<ComboBox, ComboState> _states = new();

        /// <summary>Arama debounce gecikmesi — her tuşta değil, kullanıcı 180 ms durduğunda arar.</summary>
        private const int DebounceMs = 180;
        /// <summary>Bu eşiğin altındaki harf sayısında arama yapılmaz, drop-down kapanır.</summary>
        private const int MinChars = 2;
        /// <summary>Autocomplete'in döndürdüğü max aday sayısı.</summary>
        private const int MaxResults = 30;
        /// <summary>Drop-down minimum genişliği (kod + ad sığsın diye).</summary>
        private const double DropDownMinWidth = 320;
        /// <summary>Drop-down maksimum genişliği.</summary>
        private const double DropDownMaxWidth = 480;
        /// <summary>Seçim sonrası metnin yeniden uygulanması için bekleme süresi.</summary>
        private const int SelectionSettleMs = 60;

        /// <summary>Norm kütüphanesini davranışa atar.</summary>
        public static void InjectNormLibrary(NormLibraryService library) => _normLibrary = library;

        /// <summary>Attached property — XAML'da <c>local:NormCodeComboBoxBehavior.IsEnabled="True"</c>.</summary>
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached(
                "IsEnabled", typeof(bool), typeof(NormCodeComboBoxBehavior),
                new PropertyMetadata(false, OnIsEnabledChanged));

        /// <summary>Get accessor.</summary>
        public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);
        /// <summary>Set accessor — XAML binding/static yazım path'i.</summary>
        public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ComboBox combo) return;
            if ((bool)e.NewValue) Attach(combo); else Detach(combo);
        }

        /// <summary>ComboBox'a davranışı uygular: editable + canlı-arama + seç-apply + klavye yönetimi.</summary>
        private static void Attach(ComboBox combo)
        {
            // Attaching twice would register a second set of handlers and a second timer, so a
            // combo already in the table is left as it is.
            if (_states.TryGetValue(combo, out _)) return;   // idempotent

            combo.IsEditable = true;
            // Built-in text search would jump the selection to a matching item while the user
            // types and raise SelectionChanged, which here applies a norm to the row.
            combo.IsTextSearchEnabled = false;               // built-in incremental seek'i kapat — çakışmasın
            combo.IsSynchronizedWithCurrentItem = false;
            // Keeps the drop-down open while the user keeps typing into the edit box after results
            // have arrived.
            combo.StaysOpenOnEdit = true;

            TextSearch.SetTextPath(combo, "Code");

            // Item template — drop-down'da kod + ad.
            if (combo.ItemTemplate is null)
                combo.ItemTemplate = BuildDefaultItemTemplate();

            var state = new ComboState();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(DebounceMs) };
            // The timer is stopped before searching, so one pause in typing gives exactly one
            // search, with the text captured in PendingText at the last keystroke.
            timer.Tick += (_, _) => { timer.Stop(); RunSearch(combo, state); };
            state.DebounceTimer = timer;

            _states.Add(combo, state);

            // Loaded and Unloaded both stay attached; Unloaded unhooks the edit box and Loaded
            // hooks it again, so a combo that is loaded again keeps the behavior.
            combo.Loaded += Combo_Loaded;
            combo.Unloaded += Combo_Unloaded;
            combo.PreviewKeyDown += Combo_PreviewKeyDown;
            combo.SelectionChanged += Combo_SelectionChanged;

            // Zaten yüklüyse TextBox template'ini hemen yakala.
            if (combo.IsLoaded) HookEditableTextBox(combo);
        }

        /// <summary>ComboBox'tan davranışı söker.</summary>
        private static void Detach(ComboBox combo)
        {
            if (!_states.TryGetValue(combo, out var state)) return;
            state.DebounceTimer?.Stop();
            combo.Loaded -= Combo_Loaded;
            combo.Unloaded -= Combo_Unloaded;
            combo.PreviewKeyDown -= Combo_PreviewKeyDown;
            combo.SelectionChanged -= Combo_SelectionChanged;
            if (state.EditableTextBox is not null)
                state.EditableTextBox.TextChanged -= EditBox_TextChanged;
            _states.Remove(combo);
        }

        /// <summary>ComboBox yüklendiğinde editable TextBox'ı bağla.</summary>
        private static void Combo_Loaded(object sender, RoutedEventArgs e) =>
            HookEditableTextBox((ComboBox)sender);

        /// <summary>Unload — event leak kapatılır.</summary>
        private static void Combo_Unloaded(object sender, RoutedEventArgs e)
        {
            if (!_states.TryGetValue((ComboBox)sender, out var state)) return;
            if (state.EditableTextBox is not null)
                state.EditableTextBox.TextChanged -= EditBox_TextChanged;
            state.EditableTextBox = null;
        }

        /// <summary>Template uygulandıktan sonra PART_EditableTextBox bulunur ve TextChanged'e abone olunur.</summary>
        private static void HookEditableTextBox(ComboBox combo)
        {
            if (!_states.TryGetValue(combo, out var state)) return;
            // The edit box is hooked only once per state, because Loaded can fire more than once.
            if (state.EditableTextBox is not null) return;

            // ApplyTemplate makes sure the template parts exist before the FindName lookups below.
            combo.ApplyTemplate();
            TryOverrideDropDownWidth(combo);

            if (combo.Template?.FindName("PART_EditableTextBox", combo) is TextBox editBox)
            {
                state.EditableTextBox = editBox;
                editBox.TextChanged += EditBox_TextChanged;
            }
        }

        /// <summary>Template'teki "DropDown" öğesinin genişlik sınırlarını ayarlar (bir kez).</summary>
        private static void TryOverrideDropDownWidth(ComboBox combo)
        {
            if (!_states.TryGetValue(combo, out var state)) return;
            if (state.DropDownWidthOverridden) return;
            try
            {
                if (combo.Template?.FindName("DropDown", combo) is FrameworkElement popup)
                {
                    popup.MinWidth = DropDownMinWidth;
                    popup.MaxWidth = DropDownMaxWidth;
                    state.DropDownWidthOverridden = true;
                }
            }
            catch { /* template olmadan çağrılırsa sessiz geç */ }
        }

        /// <summary>
        /// EditableTextBox'tan sahibi ComboBox'ı bul: önce TemplatedParent,
        /// aksi takdirde visual tree'de yukarı çık.
        /// </summary>
        private static ComboBox? ResolveOwnerComboBox(TextBox editBox)
        {
            // TemplatedParent is the direct route; the visual tree walk covers an edit box whose
            // TemplatedParent is not the ComboBox.
            var owner = editBox.TemplatedParent as ComboBox;
            if (owner is not null) return owner;

            DependencyObject? current = editBox;
            while (current is not null)
            {
                current = VisualTreeHelper.GetParent(current);
                if (current is ComboBox cb) return cb;
            }
            return null;
        }

        // ════════════════════════════════════════════════════════════════════
        //  EditableTextBox.TextChanged → debounce → norm kütüphanesi araması
        // ════════════════════════════════════════════════════════════════════
        private static void EditBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var editBox = (TextBox)sender;
            var combo = ResolveOwnerComboBox(editBox);
            if (combo is null) return;
            if (!_states.TryGetValue(combo, out var state)) return;
            // Text written by the behavior itself, such as the selected code, must not start a new
            // search.
            if (state.IsSelfUpdating) return;          // kendi yazdığımız text değişikliği — re-search tetikleme
            // Text set from outside, for example from the binding when a row is shown, arrives
            // without keyboard focus and is ignored.
            if (!editBox.IsKeyboardFocused) return;    // dışarıdan gelen Text set — arama yapma

            var query = editBox.Text ?? "";
            // PendingText is always updated, even when the text is too short, so a pending tick
            // never searches with outdated text.
            state.PendingText = query;
            state.DebounceTimer?.Stop();

            // Short text also closes a list left open from an earlier search; with MinChars 2, "a"
            // or " a " closes it and "ab" schedules a search.
            if (query.Trim().Length < MinChars)
            {
                combo.IsDropDownOpen = false;
                return;
            }
            state.DebounceTimer?.Start();
        }

        /// <summary>Bekleyen metinle arar, sonuçları ItemsSource'a yükler ve sonuç varsa drop-down'u açar.</summary>
        private static void RunSearch(ComboBox combo, ComboState state)
        {
            if (_normLibrary is null) return;
            var query = (state.PendingText ?? "").Trim();
            // This repeats the length check, because PendingText can change after the timer was
            // started.
            if (query.Length < MinChars) return;

            List<NormItem> results;
            try
            {
                // ToList runs the query inside the try block, so a failure during enumeration is
                // also caught here.
                results = _normLibrary.SearchByName(query, MaxResults).ToList();
            }
            catch
            {
                // Sorgu hatasıysa sessiz geç.
                return;
            }

            state.IsSelfUpdating = true;
            try
            {
                combo.ItemsSource = results;
                // Clearing the selection on the new list keeps SelectionChanged from treating a
                // leftover index as a choice.
                combo.SelectedIndex = -1;
                TryOverrideDropDownWidth(combo);
                // The list opens only when there are matches; an empty result closes it.
                combo.IsDropDownOpen = results.Count > 0;
                // Kullanıcı yazmaya devam ediyor, imleci sona al
                if (state.EditableTextBox is not null)
                {
                    var tb = state.EditableTextBox;
                    // Setting the ItemsSource or opening the list can select the typed text, and
                    // the next keystroke would then replace it, so the caret is moved to the end.
                    tb.SelectionStart = tb.Text?.Length ?? 0;
                    tb.SelectionLength = 0;
                }
            }
            finally
            {
                // ItemsSource / SelectedIndex değişimi sonrasında PART_EditableTextBox.TextChanged fire
                // edebilir — IsSelfUpdating bir sonraki Dispatcher turunda bırakılıyor.
                combo.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => state.IsSelfUpdating = false));
            }
        }

        // ════════════════════════════════════════════════════════════════════
        //  Klavye — Enter ile ilk adayı seçme, Esc kapatma
        // ════════════════════════════════════════════════════════════════════
        private static void Combo_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var combo = (ComboBox)sender;
            switch (e.Key)
            {
                case Key.Enter:
                    if (combo.IsDropDownOpen && combo.HasItems)
                    {
                        // Enter takes the highlighted candidate, or the first one when nothing is
                        // highlighted; setting SelectedIndex raises SelectionChanged, and that applies the norm.
                        if (combo.SelectedIndex < 0)
                        {
                            var highlighted = Enumerable.Range(0, combo.Items.Count)
                                .Select(i => combo.ItemContainerGenerator.ContainerFromIndex(i) as ComboBoxItem)
                                .FirstOrDefault(c => c is not null && c.IsHighlighted);
                            combo.SelectedIndex = highlighted is null
                                ? 0
                                : Math.Max(0, combo.ItemContainerGenerator.IndexFromContainer(highlighted));
                        }
                        // Marking Enter handled stops it from reaching the grid or the window
                        // while the list is open.
                        e.Handled = true;
                    }
                    break;
                case Key.Escape:
                    if (combo.IsDropDownOpen)
                    {
                        combo.IsDropDownOpen = false;
                        e.Handled = true;
                    }
                    break;
            }
        }

        // ════════════════════════════════════════════════════════════════════
        //  SelectionChanged — seçilen normu satıra uygula
        // ════════════════════════════════════════════════════════════════════
        private static void Combo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var combo = (ComboBox)sender;
            if (!_states.TryGetValue(combo, out var state)) return;
            // Selection changes caused by the behavior itself, including the SelectedItem = null
            // and ItemsSource = null below, are ignored.
            if (state.IsSelfUpdating) return;

            if (combo.SelectedItem is not NormItem norm) return;

            // The flag stays true until the settle timer ticks, so clearing the list and writing
            // the code do not start a search or another assignment.
            state.IsSelfUpdating = true;
            combo.IsDropDownOpen = false;

            // EstimateVM'i ağaçta yukarı çıkarak bul ve normu satıra uygula.
            var vm = FindEstimateVm(combo);
            // The row comes from the ComboBox DataContext; if either the VM or the row is missing,
            // nothing is assigned and only the text is corrected.
            var item = combo.DataContext as EstimateItem;
            if (vm is not null && item is not null)
                vm.AssignNormToItem(item, norm);

            // Drop-down seçimini ve aday listesini temizle.
            combo.SelectedItem = null;
            // Clearing ItemsSource can reset or blank the edit text, which is why the correct code
            // is written again right after.
            combo.ItemsSource = null;

            // The code is written once at once and again after SelectionSettleMs, because later
            // layout or binding passes can overwrite the text in the meantime.
            ApplyCorrectSelectionText(combo, state, item, norm);

            // Kısa gecikmeyle metni tekrar uygula; IsSelfUpdating ardından bırakılır.
            var settleTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(SelectionSettleMs) };
            settleTimer.Tick += (_, _) =>
            {
                settleTimer.Stop();
                // The finally block clears IsSelfUpdating even when the second write fails, so
                // searching does not stay disabled.
                try { ApplyCorrectSelectionText(combo, state, item, norm); }
                finally { state.IsSelfUpdating = false; }
            };
            settleTimer.Start();
        }

        /// <summary>Seçim sonrası: item.NormCode'u kodun yeni değerine set et + yalnız hâlâ aynı satır DataContext'teyse TextBox'a yaz (row recycle koruması).</summary>
        private static void ApplyCorrectSelectionText(ComboBox combo, ComboState state, EstimateItem? item, NormItem norm)
        {
            // The model gets the code even if the row has moved away from this combo; only the
            // visible text depends on the DataContext check.
            if (item is not null && item.NormCode != norm.Code)
                item.NormCode = norm.Code;

            // DataContext başka bir satıra geçtiyse metne dokunma.
            if (!ReferenceEquals(combo.DataContext, item)) return;

            // SetCurrentValue changes the text without removing a binding or local value on
            // TextProperty.
            combo.SetCurrentValue(ComboBox.TextProperty, norm.Code);
            if (state.EditableTextBox is not null)
                state.EditableTextBox.CaretIndex = state.EditableTextBox.Text?.Length ?? 0;
        }

        /// <summary>Önce visual, sonra logical tree'de yukarı çıkarak DataContext'i EstimateVM olan ilk öğeyi bulur.</summary>
        private static EstimateVM? FindEstimateVm(DependencyObject start)
        {
            // The visual tree is tried first; the logical tree covers the case where the visual
            // parent chain is broken, for example inside a popup.
            var result = FindEstimateVmVisual(start) ?? FindEstimateVmLogical(start);
            return result;
        }

        /// <summary>VisualTree üzerinden yukarı, FrameworkElement.DataContext is EstimateVM olana kadar.</summary>
        private static EstimateVM? FindEstimateVmVisual(DependencyObject start)
        {
            DependencyObject? current = start;
            while (current is not null)
            {
                if (current is FrameworkElement fe && fe.DataContext is EstimateVM vm) return vm;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        /// <summary>LogicalTree üzerinden yukarı (visual tree'de bulunamazsa fallback).</summary>
        private static EstimateVM? FindEstimateVmLogical(DependencyObject start)
        {
            DependencyObject? current = start;
            while (current is not null)
            {
                if (current is FrameworkElement fe && fe.DataContext is EstimateVM vm) return vm;
                current = LogicalTreeHelper.GetParent(current);
            }
            return null;
        }

        // ════════════════════════════════════════════════════════════════════
        //  İtem template (Code + Name)
        // ════════════════════════════════════════════════════════════════════
        /// <summary>Drop-down item'ı: poz kodu kalın + ad (taşarsa üç nokta).</summary>
        private static DataTemplate BuildDefaultItemTemplate()
        {
            // The template is parsed from XAML text because its bindings must work on any item
            // type that has Code and Name properties.
            var xaml = """
                <DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                              xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
                    <StackPanel Orientation='Horizontal' Margin='2'>
                        <TextBlock Text='{Binding Code}' FontFamily='Consolas' FontWeight='Bold'
                                   MinWidth='75' Margin='0,0,8,0'/>
                        <TextBlock Text='{Binding Name}' TextTrimming='CharacterEllipsis'/>
                    </StackPanel>
                </DataTemplate>
                """;
            return (DataTemplate)XamlReader.Parse(xaml);
        }

        // ════════════════════════════════════════════════════════════════════
        //  Per-ComboBox durum
        // ════════════════════════════════════════════════════════════════════
        private sealed class ComboState
        {
            /// <summary>Kullanıcı yazdıktan debounce süresi geçince Tick → arama.</summary>
            public DispatcherTimer? DebounceTimer;
            /// <summary>Metin değişikliği davranışın kendisinden geliyorsa TextChanged / SelectionChanged yok sayılır.</summary>
            public bool IsSelfUpdating;
            /// <summary>
            /// PART_EditableTextBox from the template; it stays null until HookEditableTextBox
            /// finds it.
            /// </summary>
            public TextBox? EditableTextBox;
            /// <summary>
            /// This is the last text typed by the user, which the debounce tick searches with.
            /// </summary>
            public string PendingText = "";
            /// <summary>
            /// The width limits are applied once; later calls return at once after a successful
            /// override.
            /// </summary>
            public bool DropDownWidthOverridden;
        }
    }
}
