using System.Collections.Generic;
using System.Linq;
using GalvoFen.Models;
using GalvoFen.Phasing;

namespace GalvoFen.Terrain
{
    /// <summary>
    /// 270-08. The OPEN END of the dig ties to the PROGRAM, not a number
    /// (MEP#02 DPR-3): the pit is dug IN the window of the step
    /// that CREATED it and back-filled in that of the step that DEMOLISHED it, so the
    /// model and the 4D progress can never disagree. These dates are DERIVED — into the
    /// graph-only webview copy — never stored on the pit (single source, no drift).
    /// </summary>
    public static class TerrainPhaseDates
    {
        /// <summary>Key prefix of the phase overrides that belong to pits.</summary>
        public const string PitPrefix = "pit:";

        /// <summary>
        /// True when the model is actually phased. An unphased job has no PhaseId anywhere
        /// and no pit:* overrides, so it keeps the UNCHANGED authored fallback — anchoring
        /// everything at today would be a worse answer where there is no program.
        /// </summary>
        public static bool Uses(TerrainDoc doc)
        {
            if (doc is null) return false;
            foreach (TerrainPit p in doc.Pits)
            {
                // Authored layer phases count even with no phase project open, so a pit phased by
                // its layers alone is still treated as phased.
                if (p.Dig?.Stages is null) continue;
                if (p.Dig.Stages.Any(s => s.PhaseId != null || s.FillPhaseId != null)) return true;
            }
            // Errors while reading the phase service count as unphased, so the caller keeps the
            // authored dates.
            try
            {
                PhaseService phase = PhaseService.Instance;
                if (!phase.HasProject) return false;
                return phase.Store.Overrides.Any(o =>
                    o.Key != null && o.Key.StartsWith(PitPrefix, System.StringComparison.Ordinal) &&
                    (!string.IsNullOrEmpty(o.CreatedPhaseId) || !string.IsNullOrEmpty(o.DemolishedPhaseId)));
            }
            catch { return false; }
        }

        /// <summary>The pit's window in epoch days, or null when not windowed (open-ended).</summary>
        public static (double Start, double Finish)? Span(PhaseWindow w)
            => PhaseFilters.DaySpan(w);

        /// <summary>Bake the derived task dates into the graph-view copy; stored dims win.</summary>
        public static string ViewerJson(TerrainDoc doc)
        {
            string baseJson = doc.ToJson();
            if (!Uses(doc)) return baseJson;
            try
            {
                PhaseService phase = PhaseService.Instance;
                if (!phase.HasProject) return baseJson;
                // With no master project an empty one is used, giving no windows, so nothing is
                // derived and the authored dates pass through.
                GanttProject program = phase.MasterProject(out _) ?? new GanttProject();
                var wins = new Dictionary<string, PhaseWindow>(System.StringComparer.Ordinal);
                // A later window with the same Id replaces an earlier one, so the last one listed
                // wins.
                foreach (PhaseWindow w in phase.Windows(program)) wins[w.Id] = w;
                var ovs = new Dictionary<string, PhaseElementOverride>(System.StringComparer.Ordinal);
                foreach (PhaseElementOverride o in phase.Store.Overrides)
                    if (o.Key != null && o.Key.StartsWith(PitPrefix, System.StringComparison.Ordinal)) ovs[o.Key] = o;

                // Edits go into a fresh parse of the JSON, so the stored TerrainDoc is never
                // touched; only the returned string carries the derived dates.
                var doc2 = TerrainDoc.Parse(baseJson);
                foreach (TerrainPit p in doc2.Pits)
                {
                    // Ramps are skipped entirely, so neither they nor their layers get phase
                    // dates.
                    if (p.IsRamp) continue;
                    // Overrides are keyed "pit:" plus the pit Id, so a pit with no override keeps
                    // its authored pit-level dates and only its layers can still be derived.
                    if (ovs.TryGetValue(PitPrefix + p.Id, out PhaseElementOverride ov))
                    {
                        // Dig: driven by the creating step.
                        if (p.TaskRef is null && WindowSpan(ov.CreatedPhaseId, wins) is (double s1, double f1))
                        { p.TaskStart = s1; p.TaskFinish = f1; p.TaskName = StepName(ov.CreatedPhaseId, wins); }
                        // Back-fill: driven by the demolishing step.
                        if (p.FillTaskRef is null && p.FillLevel.HasValue
                            && WindowSpan(ov.DemolishedPhaseId, wins) is (double s2, double f2))
                        { p.FillStart = s2; p.FillFinish = f2; p.FillTaskName = StepName(ov.DemolishedPhaseId, wins); }
                    }
                    // 'nhiều lớp đào': EACH layer is dug in ITS OWN window (authored PhaseIds).
                    foreach (TerrainDigStage s in p.Dig?.Stages ?? new List<TerrainDigStage>())
                    {
                        // A layer's own TaskRef wins over the derived window, the same as for the
                        // pit; only layers with no task link take the creating step's dates.
                        if (s.TaskRef is null && WindowSpan(s.PhaseId, wins) is (double a, double b))
                        { s.TaskStart = a; s.TaskFinish = b; s.TaskName = StepName(s.PhaseId, wins); }
                        // A layer back-fills on its own demolition step.
                        if (s.FillTaskRef is null && s.FillLevel.HasValue && WindowSpan(s.FillPhaseId, wins) is (double c, double d))
                        { s.FillStart = c; s.FillFinish = d; s.FillTaskName = StepName(s.FillPhaseId, wins); }
                    }
                }
                // Any failure below falls back to the unchanged base JSON rather than a
                // half-updated copy.
                return doc2.ToJson();
            }
            catch (System.Exception) { return baseJson; }
        }

        private static (double Start, double Finish)? WindowSpan(string id, Dictionary<string, PhaseWindow> wins)
            => !string.IsNullOrEmpty(id) && wins.TryGetValue(id, out PhaseWindow w) ? Span(w) : null;

        /// <summary>
        /// Only called after WindowSpan found the id, so the fallback label is normally not
        /// reached.
        /// </summary>
        private static string StepName(string id, Dictionary<string, PhaseWindow> wins)
            => wins.TryGetValue(id, out PhaseWindow w)
                ? "Giai đoạn " + (string.IsNullOrWhiteSpace(w.Code) ? w.Name : w.Code + " " + w.Name)
                : "Giai đoạn";
    }
}
