/*
 * Gathers, for one animation scene, the calendar days on which its inserts fall across all site
 * task programs. Each hit is labeled with the task's WBS and name, and the hits are sorted by day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Anim4D
{
    public static class AnimSceneSiteDays
    {
        public static List<(DateTime Day, string Label)> InsertDays(string sceneId)
        {
            var hits = new List<(DateTime Day, string Label)>();
            if (string.IsNullOrEmpty(sceneId)) return hits;
            // Without a database context, the result is empty.
            EstimateDbContext context = AnimSceneStore.TryGetDb();
            if (context == null) return hits;
            var repo = new AnimationRepository(context);
            foreach (var program in SiteTasks.Definitions())
            {
                List<Bim4dAnimInsertEntity> inserts;
                // A program whose inserts fail to load is skipped instead of aborting the whole
                // scan.
                try { inserts = repo.LoadInserts(program.Id); }
                catch (Exception)
                { continue; }
                var mine = inserts.Where(r => r.SceneId == sceneId).ToList();
                if (mine.Count == 0) continue;
                var rows = new Dictionary<string, SiteTaskRow>(StringComparer.Ordinal);
                foreach (var row in SiteTasks.Load(program.Id))
                    if (!string.IsNullOrEmpty(row.Id)) rows[row.Id] = row;
                foreach (var pin in mine)
                {
                    if (!rows.TryGetValue(pin.TaskId, out SiteTaskRow row)) continue;
                    // A finish before the start is replaced by the start, so the date range passed
                    // on is never inverted.
                    DateTime at = AnimShowcaseController.InsertDate(pin, row.Start,
                        row.Finish < row.Start ? row.Start : row.Finish);
                    hits.Add((at.Date, string.IsNullOrWhiteSpace(row.Wbs) ? row.Name : row.Wbs + " " + row.Name));
                }
            }
            // OrderBy is stable, so entries on the same day keep their program and pin order.
            return hits.OrderBy(x => x.Day).ToList();
        }
    }
}
