/*
 * Searches norms from three sources and exposes the results and display flags to the picker
 * dialog. Typing restarts a debounce timer, and when the timer fires DoSearch runs. TCVN queries
 * go to the norm library, first as a code prefix and then by name. International and Custom
 * queries filter nodes of saved BoQ templates. Each search returns at most 50 items. The flags are
 * computed from the source, the search text, the results and IsSearching, and RaiseUiStateChanged
 * must be called after any of these changes. Recent norms are loaded and recorded only for TCVN.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using GalvoFen.Commands;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.Services.Estimates;
using GalvoFen.ViewModels;

namespace GalvoFen.Schedules
{
    public class NormPickerVM : BaseViewModel
    {
        /// <summary>
        /// Each keystroke restarts a 300 ms interval, so a search runs once, after typing pauses
        /// for 300 ms.
        /// </summary>
        private const int SEARCH_DEBOUNCE_MS = 300;
        /// <summary>
        /// Caps every search; when a result count reaches this value, the status shows it with a
        /// trailing "+".
        /// </summary>
        private const int MAX_RESULTS = 50;
        /// <summary>
        /// Applies only to TCVN. Other sources also search with shorter or empty queries.
        /// </summary>
        private const int MIN_SEARCH_LENGTH = 2;

        private readonly NormLibraryService _normLib;
        private readonly BoqTemplateService _boqTemplates = new(null);
        private readonly DispatcherTimer _searchDebounce;
        private NormPickerSource _selectedSource = NormPickerSource.Tcvn;

        public NormPickerSource SelectedSource
        {
            get => _selectedSource;
            set
            {
                // A source change clears the selection and reloads the recent list, which is empty
                // for non-TCVN sources. It then searches at once instead of waiting for the
                // debounce.
                if (_selectedSource == value) return;
                _selectedSource = value;
                OnPropertyChanged(nameof(SelectedSource));

                SelectedNorm = null;
                LoadRecent();
                UpdateStatusText();
                RaiseUiStateChanged();
                DoSearch();
            }
        }

        public IReadOnlyList<NormSourceOption> SourceOptions { get; } =
        [
            new NormSourceOption { Value = NormPickerSource.Tcvn,    Label = "TCVN (Định mức nhà nước)" },
            new NormSourceOption { Value = NormPickerSource.International, Label = "Quốc tế (NRM2 / CESMM4 / POMI)" },
            new NormSourceOption { Value = NormPickerSource.Custom,  Label = "Custom (mẫu BoQ đã lưu)" },
        ];

        private string _searchText = "";
        public string SearchText
        {
            get => _searchText;
            set
            {
                // Identical text is ignored, so re-setting the same value does not restart the
                // timer.
                if (_searchText == value) return;
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                RaiseUiStateChanged();
                ScheduleSearch();
            }
        }

        public ObservableCollection<NormItem> Results { get; } = [];

        public ObservableCollection<NormItem> RecentNorms { get; } = [];
        public bool HasRecent => RecentNorms.Count > 0;

        /// <summary>
        /// Chưa gõ đủ 2 ký tự — đặc biệt với TCVN (index lớn, tránh quét khi list trống).
        /// </summary>
        public bool ShowEmptyHint => SelectedSource == NormPickerSource.Tcvn
            && (string.IsNullOrWhiteSpace(_searchText) || _searchText.Trim().Length < MIN_SEARCH_LENGTH);

        /// <summary>
        /// While the empty hint is shown or a search is running, the "no results" panel stays
        /// hidden.
        /// </summary>
        public bool ShowNoResults => !ShowEmptyHint && Results.Count == 0 && !IsSearching;
        public bool ShowResults => Results.Count > 0;
        /// <summary>Đã cho phép search (TCVN đã đủ 2 ký tự, hoặc Quốc tế/Mẫu).</summary>
        public bool HasActiveSearch => !ShowEmptyHint;

        /// <summary>
        /// Chapters are offered only for TCVN, and only while no search is active.
        /// </summary>
        public bool ShowChapters => SelectedSource == NormPickerSource.Tcvn && Chapters.Count > 0 && !HasActiveSearch;
        public bool ShowIdlePanel => !HasActiveSearch && (HasRecent || ShowChapters);

        public string NoResultsHint => SelectedSource switch
        {
            NormPickerSource.International => "Không tìm thấy mã nhóm nào khớp - thử từ khóa khác (vd tên nhóm hoặc 1 phần mã).",
            NormPickerSource.Custom => "Chưa có mẫu BoQ Custom nào được lưu. Vào BoQ → \"Sao chép để tuỳ biến\" hoặc \"Lưu thành mẫu\" trước, rồi quay lại đây chọn.",
            _ => "Thử từ khóa khác hoặc kiểm tra chính tả. Tip: bạn có thể tìm theo mã hiệu (AF.11210) hoặc tên công tác (bê tông móng).",
        };

        /// <summary>
        /// These computed flags send no notifications of their own. Every path that changes the
        /// source, the text, the results or IsSearching calls this method.
        /// </summary>
        void RaiseUiStateChanged()
        {
            OnPropertyChanged(nameof(ShowEmptyHint));
            OnPropertyChanged(nameof(ShowNoResults));
            OnPropertyChanged(nameof(ShowResults));
            OnPropertyChanged(nameof(HasActiveSearch));
            OnPropertyChanged(nameof(ShowChapters));
            OnPropertyChanged(nameof(ShowIdlePanel));
            OnPropertyChanged(nameof(NoResultsHint));
        }

        public ObservableCollection<NormChapterOption> Chapters { get; } = [];

        private NormItem? _selectedNorm;
        public NormItem? SelectedNorm
        {
            get => _selectedNorm;
            set
            {
                // The comparison is by reference, so a different instance with the same content
                // still counts as a change and notifies.
                if (ReferenceEquals(_selectedNorm, value)) return;
                _selectedNorm = value;
                OnPropertyChanged(nameof(SelectedNorm));
                OnPropertyChanged(nameof(HasSelection));
            }
        }

        public bool HasSelection => _selectedNorm != null;

        private string _statusText = "";
        public string StatusText
        {
            get => _statusText;
            set => SetProperty(ref _statusText, value);
        }

        private bool _isSearching;
        public bool IsSearching
        {
            get => _isSearching;
            set
            {
                // SetProperty returns true only when the value changed, so the flags are re-raised
                // only on a real transition.
                if (SetProperty(ref _isSearching, value))
                    RaiseUiStateChanged();
            }
        }

        public GalvoFen.Commands.RelayCommand HelpCommand { get; private set; }
        public RelayCommand<System.Windows.Window> CloseCommand { get; set; }

        public NormPickerVM()
        {
            CloseCommand = new RelayCommand<Window>(p => p?.Close());
            // Opens the help address through the shell, which means the system default browser
            // handles it.
            HelpCommand = new RelayCommand(_ => Process.Start(new ProcessStartInfo(HelpURL.HelpScheduleNormPicker) { UseShellExecute = true }));

            // The library can be null when no estimate context exists. Later methods check for
            // null before using it.
            _normLib = EstimateContext.Instance?.NormLibrary;
            _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(SEARCH_DEBOUNCE_MS) };
            _searchDebounce.Tick += OnSearchTick;

            // LoadRecent must run before UpdateStatusText, because the first status message
            // depends on HasRecent.
            LoadChapterOptions();
            LoadRecent();
            UpdateStatusText();
        }

        private void LoadRecent()
        {
            RecentNorms.Clear();
            // For non-TCVN sources the list has just been cleared, so only the notifications are
            // raised.
            if (SelectedSource != NormPickerSource.Tcvn)
            {
                OnPropertyChanged(nameof(HasRecent));
                OnPropertyChanged(nameof(ShowIdlePanel));
                return;
            }
            if (_normLib == null) return;

            foreach (var code in RecentNormsService.Instance.Codes)
            {
                var item = _normLib.Resolve(code);
                // Stored codes that no longer resolve in the library are dropped from the list
                // without a message.
                if (item != null) RecentNorms.Add(item);
            }
            OnPropertyChanged(nameof(HasRecent));
            OnPropertyChanged(nameof(ShowIdlePanel));
        }

        private void LoadChapterOptions()
        {
            Chapters.Clear();
            if (_normLib == null) return;
            foreach (var (code, name, count) in _normLib.GetChapterInfoMerged())
                Chapters.Add(new NormChapterOption { Code = code, Name = name, Count = count });
        }

        private void ScheduleSearch()
        {
            // Stopping before starting restarts the full interval instead of keeping the time
            // already elapsed.
            _searchDebounce.Stop();
            _searchDebounce.Start();
        }

        private void OnSearchTick(object? sender, EventArgs e)
        {
            // Stopping the timer on its first tick makes it fire once per pause in typing.
            _searchDebounce.Stop();
            DoSearch();
        }

        private void DoSearch()
        {
            // Old results are cleared first, so a query that is too short leaves the list empty
            // instead of stale.
            Results.Clear();
            UpdateStatusText();
            RaiseUiStateChanged();

            // The query is trimmed: " a " has length 1 and, for TCVN, stops before any lookup.
            var query = (_searchText ?? "").Trim();

            // TCVN index rất lớn — cấm FTS/LIKE khi chưa đủ 2 ký tự (treo UI + tốn RAM).
            if (SelectedSource == NormPickerSource.Tcvn && query.Length < MIN_SEARCH_LENGTH)
                return;

            // IsSearching is reset in the finally block, so the flag cannot stay set after an
            // exception.
            IsSearching = true;
            try
            {
                var hits = SelectedSource switch
                {
                    NormPickerSource.International => SearchInternational(query),
                    NormPickerSource.Custom        => SearchCustom(query),
                    _                              => SearchTcvn(query),
                };

                foreach (var hit in hits) Results.Add(hit);

                // Example: a query "bê" with 50 hits gives "Tìm thấy 50+ kết quả". Only non-TCVN
                // sources reach here with an empty query; 3 Custom nodes then give "Hiển thị toàn
                // bộ 3 mã".
                StatusText = hits.Count > 0
                    ? query.Length > 0
                        ? $"Tìm thấy {hits.Count}{(hits.Count >= MAX_RESULTS ? "+" : "")} kết quả"
                        : $"Hiển thị toàn bộ {hits.Count}{(hits.Count >= MAX_RESULTS ? "+" : "")} mã"
                    : query.Length == 0
                        ? "Chưa có mã hiệu nào"
                        : $"Không tìm thấy mã hiệu nào khớp \"{query}\"";
            }
            catch (Exception ex)
            {
                // A search failure is shown in the status bar instead of propagating to the
                // dialog.
                StatusText = $"⚠ Lỗi tìm kiếm: {ex.Message}";
            }
            finally
            {
                IsSearching = false;
                RaiseUiStateChanged();
            }
        }

        private List<NormItem> SearchTcvn(string query)
        {
            var results = new List<NormItem>();
            // Without a library the result list is empty.
            if (_normLib == null)
            {
                StatusText = "⚠ NormLibrary chưa sẵn sàng";
                return results;
            }

            // Codes are compared ignoring case, so a norm found by both the prefix pass and the
            // name pass is listed once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var hit in _normLib.ResolveByPrefix(query))
            {
                if (seen.Add(hit.Code)) results.Add(hit);
                if (results.Count >= MAX_RESULTS) break;
            }

            // The name pass runs only while there is room. Example: 30 prefix hits plus a name
            // search returning 50, 10 of them duplicates, gives 30 + 20 = 50.
            if (results.Count < MAX_RESULTS)
            {
                foreach (var hit in _normLib.SearchByName(query, MAX_RESULTS))
                {
                    if (seen.Add(hit.Code)) results.Add(hit);
                    if (results.Count >= MAX_RESULTS) break;
                }
            }
            return results;
        }

        private List<NormItem> SearchInternational(string query)
        {
            // Each node of each NRM2, CESMM4 or POMI template is paired with its template, so
            // FilterBoqNodes can build a key and a chapter label.
            var candidates = _boqTemplates.All()
                .Where(t => t.StandardCode == BoqStandardCode.NRM2
                         || t.StandardCode == BoqStandardCode.CESMM4
                         || t.StandardCode == BoqStandardCode.POMI)
                .SelectMany(t => t.ClassificationTree.Select(n => (Template: t, Node: n)))
                .ToList();

            // For international templates, the standard code is shown as the chapter name.
            return FilterBoqNodes(candidates, query, t => t.StandardCode.ToString());
        }

        private List<NormItem> SearchCustom(string query)
        {
            // Custom means every template not marked as built-in; the template's own name becomes
            // the chapter label.
            var candidates = _boqTemplates.All()
                .Where(t => !t.IsBuiltIn)
                .SelectMany(t => t.ClassificationTree.Select(n => (Template: t, Node: n)))
                .ToList();

            return FilterBoqNodes(candidates, query, t => t.Name);
        }

        /// <summary>
        /// Code prefix match first (most relevant — user typed a code), then Name contains.
        /// Dedup by Template.Id|Code so same node can't appear twice.
        /// ChapterName populated by chapterNameSelector so panels/info text can show origin.
        /// </summary>
        private List<NormItem> FilterBoqNodes(
            IReadOnlyList<(BoqTemplate Template, BoqClassificationNode Node)> candidates,
            string query,
            Func<BoqTemplate, string> chapterNameSelector)
        {
            // The key combines template Id and node code. The same code in two templates is kept
            // twice, while a node that matches both by code and by name appears once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var merged = new List<NormItem>();

            void AddIfNew(BoqTemplate template, BoqClassificationNode node)
            {
                var key = template.Id + "|" + node.Code;
                if (!seen.Add(key)) return;
                merged.Add(new NormItem
                {
                    Code = node.Code,
                    Name = node.Name,
                    Unit = node.Unit,
                    ChapterName = chapterNameSelector(template),
                });
            }

            foreach (var (templ, node) in candidates)
            {
                // Nodes without a code are skipped here but can still match in the name pass
                // below.
                if (string.IsNullOrWhiteSpace(node.Code)) continue;
                // An empty query is a prefix of every code, so an empty search lists nodes until
                // the cap is reached.
                if (!node.Code.StartsWith(query, StringComparison.OrdinalIgnoreCase)) continue;
                AddIfNew(templ, node);
                // Returning at the cap skips the name pass entirely.
                if (merged.Count >= MAX_RESULTS) return merged;
            }

            foreach (var (templ, node) in candidates)
            {
                if (string.IsNullOrWhiteSpace(node.Name)) continue;
                if (!node.Name.Contains(query, StringComparison.OrdinalIgnoreCase)) continue;
                AddIfNew(templ, node);
                if (merged.Count >= MAX_RESULTS) return merged;
            }

            return merged;
        }

        private void UpdateStatusText()
        {
            // The untrimmed length is used here. Example: "A" gives 2 − 1 = 1, so the status reads
            // "Gõ thêm 1 ký tự nữa...". Longer text leaves the status for DoSearch to set.
            if (string.IsNullOrWhiteSpace(_searchText))
                StatusText = HasRecent
                    ? $"💡 Chọn từ {RecentNorms.Count} mã hiệu dùng gần đây hoặc gõ để tìm kiếm"
                    : $"💡 Gõ tối thiểu {MIN_SEARCH_LENGTH} ký tự để bắt đầu tìm kiếm";
            else if (_searchText.Length < MIN_SEARCH_LENGTH)
            {
                var remaining = MIN_SEARCH_LENGTH - _searchText.Length;
                StatusText = $"⌨ Gõ thêm {remaining} ký tự nữa...";
            }
            // Other statuses set by DoSearch
        }

        public void CommitSelection()
        {
            if (_selectedNorm == null) return;
            // Only TCVN codes are recorded, matching LoadRecent, which resolves recent codes only
            // through the norm library.
            if (SelectedSource == NormPickerSource.Tcvn)
                RecentNormsService.Instance.Add(_selectedNorm.Code);
        }
    }
}
