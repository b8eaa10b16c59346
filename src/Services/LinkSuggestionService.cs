/*
 * Proposes links between the estimate items of the active version and the Gantt tasks of a
 * project, then applies the chosen ones through the integration hub. Suggest makes one
 * LinkSuggestion per item it considers: a norm code found inside a task name comes first, then a
 * token-overlap score on names, else a no-match entry. The caller can flip WillApply on each
 * suggestion before passing the list to Apply, which counts applied, skipped and failed links.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Services;

/// <summary>
/// Đề xuất tự động link EstimateItem với GanttTask theo mã hiệu hoặc tên gần đúng.
/// </summary>
public class LinkSuggestionService
{
    /// <summary>
    /// Lazily created single shared instance; the private constructor keeps callers from making
    /// others.
    /// </summary>
    private static readonly Lazy<LinkSuggestionService> _instance = new(() => new LinkSuggestionService());
    public static LinkSuggestionService Instance => _instance.Value;

    /// <summary>
    /// Tokens are compared after lowercasing and diacritic removal, so these entries are written
    /// unaccented; a listed token is dropped from both item and task token sets.
    /// </summary>
    private static readonly HashSet<string> _stopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "va","voi","tu","den","cho","cua","trong","ngoai","tren","duoi","khi","neu","thi","la","co","khong","the","nay","do","kia","mot","nhung","cac","nhieu"
    };

    private LinkSuggestionService() { }

    public List<LinkSuggestion> Suggest(
        EstimateProject estProject,
        GanttProject ganttProject,
        LinkSuggestionOptions? options = null)
    {
        // A null options argument means the defaults: fuzzy threshold 60, auto-apply 70, summary
        // tasks and milestones skipped.
        options ??= new LinkSuggestionOptions();
        var suggestions = new List<LinkSuggestion>();

        if (estProject?.ActiveVersion is null || ganttProject is null)
            return suggestions;

        // Despite the name, this list only filters tasks; both the norm-code search and the fuzzy
        // search run only over the tasks kept here.
        var normalizedTasks = ganttProject.Tasks
            .Where(t => !(options.SkipSummaryTasks && t.IsSummary) && !(options.SkipMilestones && t.IsMilestone))
            .ToList();

        // With no candidate task, the result is empty: items get no NoMatch entries either.
        if (normalizedTasks.Count is 0)
            return suggestions;

        // Task names are tokenized once here instead of once per item in the loop below.
        var taskTokens = normalizedTasks
            .Select(t => new TaskTokens(t, NormalizeAndTokenize(t.Name)))
            .ToList();

        // Tasks without an id are skipped, and for a duplicate task id the first task is used.
        var allTasksById = ganttProject.Tasks.Where(t => t.Id != null).GroupBy(t => t.Id)
            .ToDictionary(g => g.Key!, g => g.First());

        foreach (var item in estProject.ActiveVersion.Items)
        {
            var hasCurrentLink = !string.IsNullOrEmpty(item.LinkedTaskId);
            // Linked items are left out by default; with IncludeLinkedItems they are scored too,
            // and IsOverride then shows whether the proposal differs from the current link.
            if (hasCurrentLink && !options.IncludeLinkedItems)
                continue;

            // The current task name is looked up among all tasks, including summary tasks and
            // milestones that are not candidates; an id missing from the project leaves it null.
            var suggestion = new LinkSuggestion
            {
                ItemId = item.Id,
                ItemNormCode = item.NormCode ?? "",
                ItemDisplayName = $"{item.NormCode} - {item.Name}",
                CurrentLinkedTaskId = item.LinkedTaskId,
                CurrentLinkedTaskName = hasCurrentLink
                    && allTasksById.TryGetValue(item.LinkedTaskId!, out var curTask)
                        ? curTask.Name : null,
            };

            if (!string.IsNullOrEmpty(item.NormCode))
            {
                // Case-insensitive substring test, so the first task in list order whose name
                // contains the code wins.
                var normCodeMatch = normalizedTasks.FirstOrDefault(t =>
                    TaskNameContainsNormCode(t.Name, item.NormCode));

                if (normCodeMatch is not null)
                {
                    suggestion.SuggestedTaskId = normCodeMatch.Id;
                    suggestion.SuggestedTaskName = normCodeMatch.Name;
                    suggestion.Confidence = 100;
                    suggestion.Reason = MatchReason.NormCodeExact;
                    suggestion.ReasonText = $"Mã hiệu '{item.NormCode}' khớp trong tên task";
                    // A norm-code hit is always marked for applying, whatever the thresholds, and
                    // skips the fuzzy step.
                    suggestion.WillApply = true;
                    suggestions.Add(suggestion);
                    continue;
                }
            }

            var itemTokens = NormalizeAndTokenize(item.Name);
            // An item name that yields no tokens, such as only punctuation or single characters,
            // goes straight to NoMatch.
            if (itemTokens.Count > 0)
            {
                var (bestTask, score) = FindBestFuzzyMatch(itemTokens, taskTokens);

                if (bestTask is not null && score >= options.FuzzyThreshold)
                {
                    suggestion.SuggestedTaskId = bestTask.Id;
                    suggestion.SuggestedTaskName = bestTask.Name;
                    suggestion.Confidence = score;
                    suggestion.Reason = MatchReason.NameFuzzy;
                    suggestion.ReasonText = $"Tên gần đúng ({score}%)";
                    // Scores between FuzzyThreshold and AutoApplyThreshold are shown but left
                    // unticked; at the defaults a 67 is suggested but not applied.
                    suggestion.WillApply = score >= options.AutoApplyThreshold;
                    suggestions.Add(suggestion);
                    continue;
                }
            }

            // SuggestedTaskId stays null here, so Apply counts this entry as skipped even if
            // WillApply is later set.
            suggestion.Confidence = 0;
            suggestion.Reason = MatchReason.NoMatch;
            suggestion.ReasonText = "Không tìm thấy task phù hợp";
            suggestion.WillApply = false;
            suggestions.Add(suggestion);
        }

        return suggestions;
    }

    /// <summary>Apply các suggestion được đánh dấu WillApply=true qua hub.LinkItemToTask.</summary>
    public ApplyResult Apply(
        IEnumerable<LinkSuggestion> suggestions,
        Bim5dIntegrationHub hub)
    {
        var result = new ApplyResult();
        // A null list or hub returns all counts at zero.
        if (suggestions is null || hub is null) return result;

        foreach (var s in suggestions)
        {
            if (!s.WillApply) { result.Skipped++; continue; }
            if (string.IsNullOrEmpty(s.SuggestedTaskId)) { result.Skipped++; continue; }

            try
            {
                // A false return and a thrown exception both count as Failed, so one bad link does
                // not stop the rest.
                var ok = hub.LinkItemToTask(s.ItemId, s.SuggestedTaskId);
                if (ok) result.Applied++;
                else     result.Failed++;
            }
            catch
            {
                result.Failed++;
            }
        }

        return result;
    }

    // ===== Internals =====

    private static bool TaskNameContainsNormCode(string? taskName, string? normCode)
    {
        if (string.IsNullOrEmpty(taskName) || string.IsNullOrEmpty(normCode)) return false;
        return taskName.Contains(normCode, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lowercases, strips accents and turns every non-letter, non-digit into a break; then drops
    /// one-character tokens, stop words and duplicates. A run of separators gives no empty tokens
    /// because of RemoveEmptyEntries.
    /// </summary>
    private static List<string> NormalizeAndTokenize(string? text)
    {
        if (string.IsNullOrEmpty(text)) return new List<string>();
        text = text.ToLowerInvariant();
        text = RemoveDiacritics(text);
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            else sb.Append(' ');
        }

        return sb.ToString()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(t => t.Length > 1)
            .Where(t => !_stopWords.Contains(t))
            .Distinct()
            .ToList();
    }

    private static string RemoveDiacritics(string text)
    {
        // FormD splits accented letters into base letter plus combining marks, which the loop
        // drops; FormC then recomposes what remains.
        var normalized = text.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalized.Length);
        foreach (var c in normalized)
        {
            var cat = CharUnicodeInfo.GetUnicodeCategory(c);
            if (cat != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        }
        // The stroked d is its own letter, not a base plus mark, so decomposition leaves it and it
        // is replaced by hand.
        return sb.ToString().Normalize(NormalizationForm.FormC)
            .Replace('đ', 'd').Replace('Đ', 'D');
    }

    private (GanttTask?, int) FindBestFuzzyMatch(
        List<string> itemTokens,
        List<TaskTokens> normalizedTasks)
    {
        GanttTask? bestTask = null;
        var bestScore = 0;

        foreach (var nt in normalizedTasks)
        {
            var score = TokenSetRatio(itemTokens, nt.Tokens);
            // Strict comparison keeps the earliest task on a tie, and a best score of 0 leaves the
            // task null.
            if (score > bestScore)
            {
                bestScore = score;
                bestTask = nt.Task;
            }
        }
        return (bestTask, bestScore);
    }

    /// <summary>
    /// Dice-style overlap: twice the shared distinct tokens over the sum of both set sizes, times
    /// 100. Three tokens against three with two shared gives 400/6 = 66.67, rounded to 67.
    /// Math.Round rounds halves to even, so 62.5 becomes 62.
    /// </summary>
    public static int TokenSetRatio(List<string> tokens1, List<string> tokens2)
    {
        if (tokens1.Count is 0 || tokens2.Count is 0) return 0;

        var set1 = new HashSet<string>(tokens1);
        var set2 = new HashSet<string>(tokens2);

        var intersection = 0;
        foreach (var t in set1)
            if (set2.Contains(t)) intersection++;

        // The result runs from 0 with no shared token to 100 only when both sets are identical.
        var forwardW = (int)Math.Round(intersection * 200.0 / (set1.Count + set2.Count));
        return forwardW;
    }

    private record TaskTokens(GanttTask Task, List<string> Tokens);
}

public class LinkSuggestion : INotifyPropertyChanged
{
    public string  ItemId               { get; set; } = "";
    public string  ItemDisplayName      { get; set; } = "";
    public string  ItemNormCode         { get; set; } = "";

    public string? CurrentLinkedTaskId   { get; set; }
    public string? CurrentLinkedTaskName { get; set; }

    public string? SuggestedTaskId   { get; set; }
    public string  SuggestedTaskName { get; set; } = "";

    public int        Confidence { get; set; }
    public MatchReason Reason    { get; set; }
    public string     ReasonText { get; set; } = "";

    private bool _willApply;

    /// <summary>
    /// Only WillApply raises PropertyChanged, so a bound checkbox updates, while changes to the
    /// other properties are not announced.
    /// </summary>
    public bool WillApply
    {
        get => _willApply;
        set
        {
            if (_willApply == value) return;
            _willApply = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(WillApply)));
        }
    }

    public bool HasCurrentLink => !string.IsNullOrEmpty(CurrentLinkedTaskId);
    public bool HasSuggestion  => !string.IsNullOrEmpty(SuggestedTaskId);
    /// <summary>
    /// True only when the item is already linked and the proposal points to a different task.
    /// </summary>
    public bool IsOverride     => HasCurrentLink && HasSuggestion
                                    && CurrentLinkedTaskId != SuggestedTaskId;


    public event PropertyChangedEventHandler? PropertyChanged;
}

public class LinkSuggestionOptions
{
    public bool IncludeLinkedItems { get; set; }
    public int  FuzzyThreshold     { get; set; } = 60;
    public int  AutoApplyThreshold { get; set; } = 70;
    public bool SkipSummaryTasks   { get; set; } = true;
    public bool SkipMilestones     { get; set; } = true;
}

public class ApplyResult
{
    public int Applied { get; set; }
    public int Skipped { get; set; }
    public int Failed  { get; set; }

    /// <summary>
    /// The failure count appears in the text only when at least one link failed.
    /// </summary>
    public string Summary => Failed > 0
        ? $"Đã link {Applied} items, bỏ qua {Skipped}, lỗi {Failed}"
        : $"Đã link {Applied} items, bỏ qua {Skipped}";
}
