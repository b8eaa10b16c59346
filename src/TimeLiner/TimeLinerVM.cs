using GalvoFen.Commands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.ViewModels;

namespace GalvoFen.TimeLiner
{
    public partial class TimeLinerVM : BaseViewModel, IDisposable
    {
        private bool _simFirstTick;

        private const int CopyMaxCopies = 200;
        private const int CopyMaxCreated = 5000;
        private const int MAX_LEVEL = 9;
        private const double MIN_DAY_WIDTH = 1d;
        private const double MAX_DAY_WIDTH = 200d;
        private const int TAIL_BUFFER_DAYS = 7;
        private const int SAVE_DEBOUNCE_MS = 500;

        private GanttTask _selectedTask;
        private DateTime _viewStart;
        private DateTime _viewEnd;
        private bool _showCriticalPath;
        private DateTime _simDate;
        private bool _isSimPlaying;
        private bool _isResetting;
        private long _last4dTick;
        private DispatcherTimer _trail4d;
        private readonly DispatcherTimer _simTimer;
        private DispatcherTimer _saveDebounce;
        private readonly bool _saveBlocked;
        private bool _saveBlockedWarned;
        private const double GANTT_RIGHT_PAD = 160d;
        private bool _disposed;
        private int _bulkUpdateDepth;
        private bool _ganttColorByStatus;
        private GanttTask _barDragTask;
        private DateTime _barDragOrigStart;
        private DateTime _barDragOrigFinish;
        private bool _barDragIsResize;
        private int _barDragDays;
        private int _barDragOrigDuration;
        private int _barDragLagDays;
        private ElementLifecycleIndex _life4d;
        private RelayCommand _setBaselineCommand;
        private bool? _hasScheduleBackup;
        private RelayCommand _restoreScheduleBackupCommand;
        private const int MaxUndoDepth = 100;
        private bool _isApplyingUndoRedo;
        private RelayCommand _undoCommand;
        private RelayCommand _redoCommand;
        private RelayCommand _jumpToUndoHistoryCommand;

        /// <summary>Buoc render lai 4D ngay (doi config loc, toggle hang, doi tien do) - khong cho Throttle.</summary>
        public void Refresh4dNow()
        {
            _lastSent4D = DateTime.MinValue;   // bo qua throttle -> gui ngay
            Compute4dState();
        }

        /// <summary>Che cac phan tu KHONG gan cong tac nao (bo sung "chon de che").</summary>
        public bool HideUnattached
        {
            get => Sim4DOptions.HideUnattached;
            set
            {
                if (Sim4DOptions.HideUnattached == value) return;
                Sim4DOptions.HideUnattached = value;
                OnPropertyChanged(nameof(HideUnattached));
            }
        }

        /// <summary>Config loc 4D doi tu panel (chi ca tinh, khong doi tien do/ViewModel).</summary>
        public void OnSim4DOptionsChanged()
        {
            OnPropertyChanged(nameof(HideUnattached));
            Refresh4dNow();
        }

        // Sao chep nhieu dong cung luc (Ctrl+Click / Ctrl+A)
        // ============================================================

        /// <summary>
        /// Goc de sao chep tu vung chon: cac hang da chon, cung (neu chon "ke ca cong
        /// viec con") voi TOAN BO cong tac con, roi loc lai theo thu tu xuat hien cua cay.
        /// Khu trung vi hang tom tat da chon deu mo ta/ va ca cha da chon voi chinh no.
        /// </summary>
        public List<GanttTask> ResolveCopySources(IEnumerable<GanttTask> selected, bool includeChildren)
        {
            var all = Project.Tasks;
            var set = new HashSet<GanttTask>();
            foreach (var t in selected)
            {
                if (t == null) continue;
                int idx = all.IndexOf(t);
                if (idx < 0) continue;
                set.Add(t);
                if (includeChildren && t.TaskType == TaskType.Summary)
                    for (int k = idx + 1; k < all.Count && all[k].Level > t.Level; k++)
                        set.Add(all[k]);
            }
            return all.Where(set.Contains).ToList();
        }

        /// <summary>Sao chep nhieu dong thanh khoi lien tuc chen ngay sau dong ngoai cung.</summary>
        public TaskCopyResult CopyTasks(IEnumerable<GanttTask> selected, TaskCopyOptions opt)
        {
            if (_disposed || opt == null) return null;
            var src = ResolveCopySources(selected, opt.IncludeChildren);
            if (src.Count == 0) return null;
            var all = Project.Tasks;
            int lastSrc = src.Max(t => all.IndexOf(t));
            int topLevel = src.Min(t => t.Level);
            int insertAt = opt.InsertAtEnd ? all.Count : lastSrc + 1;
            while (insertAt < all.Count && all[insertAt].Level > topLevel) insertAt++;
            return CopyCore(src, insertAt, 0, 0, null, opt, "Sao chép", push: true, out _);
        }

        static int BlockEnd(IList<GanttTask> list, int i)
        {
            int j = i + 1;
            while (j < list.Count && list[j].Level > list[i].Level) j++;
            return j;
        }

        static GanttTask ParentOfTask(IList<GanttTask> list, GanttTask t)
        {
            int ti = list.IndexOf(t);
            if (ti < 0 || t.Level <= 0) return null;
            for (int k = ti - 1; k >= 0; k--)
                if (list[k].Level < t.Level) return list[k];
            return null;
        }

        /// <summary>
        /// Tinh vi tri dan ung voi 1 dong dich [dung cho Ctrl+V 1 dong va dan boi nhieu dong]:
        /// cap chung nho nhat cua nguon, LevelShift = cap do(dich) - cap chung nho nhat,
        /// dang la con (T o cap chung duoi nhom tom tat) hay la anh em trong nhom cua no.
        /// </summary>
        public TaskPastePlan PlanPaste(IEnumerable<GanttTask> sources, GanttTask target,
                                       TaskCopyOptions opt)
        {
            var plan = new TaskPastePlan { Target = target };
            var all = Project.Tasks;
            var src = (sources ?? Enumerable.Empty<GanttTask>()).Where(s => s != null && all.Contains(s)).ToList();
            var copy = ResolveCopySources(src, opt.IncludeChildren);
            if (copy.Count == 0)
            {
                plan.Error = "Các công tác đã sao chép không còn trong tiến độ. Chọn và sao chép (Ctrl+C) lại.";
                return plan;
            }
            if (target == null || !all.Contains(target))
            {
                plan.Error = "Chọn công tác làm vị trí dán.";
                return plan;
            }

            plan.Sources.AddRange(copy);
            int topLevel = copy.Min(t => t.Level);
            int ti = all.IndexOf(target);

            GanttTask anchor = target;
            int levelShift = 0;
            bool asChild = false;
            int insertAt;
            if (target.Level >= topLevel)
            {
                // Dong dan co cap >= cap nhanh doan dan: cac hang anh em cua no trong nhom cua no.
                int pi = ti;
                while (pi >= 0 && all[pi].Level > topLevel) pi--;
                anchor = (pi >= 0 && all[pi].Level == topLevel) ? all[pi] : target;
                insertAt = BlockEnd(all, all.IndexOf(anchor));
            }
            else if (target.TaskType == TaskType.Summary)
            {
                // Cap do dang tom tat: dan vao cuoi nhom (con truc tiep cua no).
                asChild = true;
                insertAt = BlockEnd(all, ti);
                levelShift = (target.Level + 1) - topLevel;
            }
            else
            {
                // Dong dan co cap nho hon: Dan vao dung khoang do.
                insertAt = BlockEnd(all, ti);
                levelShift = target.Level - topLevel;
            }

            int firstIdx = copy.Min(t => all.IndexOf(t));
            int lastIdx = copy.Max(t => all.IndexOf(t));
            if (insertAt > firstIdx && insertAt <= lastIdx) insertAt = BlockEnd(all, lastIdx);
            if (copy.Max(t => t.Level) + levelShift > MAX_LEVEL)
            {
                plan.Error = $"Dán vào đây sẽ vượt quá {MAX_LEVEL + 1} cấp của tiến độ. Chọn công tác đích ở cấp cao hơn.";
                return plan;
            }

            // Tu tang SAU khi da biet vi tri dan: chi cong tac top-level trong nhom
            // dich moi lay duoc chi so (dan vao cuoi nhom thi T9 -> T10). Mo ta: do lech
            // so DUNG VAY de ten dung la "Tầng 1" -> "Tầng 10" thay vi dem lan.
            if (opt.NameMode == TaskCopyTextMode.AutoIncrement && opt.NameFromTarget)
            {
                var kws = TaskCopyText.ParseKeywords(opt.IncrementKeywords);
                int? oldN = TaskCopyText.ExtractNumber(copy.First(t => t.Level == topLevel).Name, kws, opt.IncrementFallbackLastNumber);
                int? newN = TaskCopyText.ExtractNumber((asChild ? target : anchor).Name, kws, opt.IncrementFallbackLastNumber);
                if (asChild && newN is int n) newN = n - opt.IncrementStep;   // cha get, anh em dat
                if (oldN is int on && newN is int newNum) plan.NameOffset = newNum - on;
            }

            // Chi so phap trien WBS dat dan toi theo chinh vi tri do.
            int firstAfter = asChild ? ti : all.IndexOf(anchor);
            DateTime? followAfter = null;
            for (int k = firstAfter; k < insertAt && k < all.Count; k++)
            {
                if (all[k].TaskType == TaskType.Summary) continue;
                if (followAfter is DateTime f && all[k].Finish <= f) continue;
                followAfter = all[k].Finish;
            }

            plan.FollowAfter = followAfter ?? anchor.Start.AddDays(-1);
            plan.Anchor = anchor;
            plan.AsChild = asChild;
            plan.InsertAt = insertAt;
            plan.LevelShift = levelShift;
            plan.Where = asChild
                ? "vào cuối nhóm " + target.WbsCode + " " + target.Name
                : "sau " + anchor.WbsCode + " " + anchor.Name;
            plan.Ok = true;
            return plan;
        }

        /// <summary>
        /// Sao chep 1 khoi vao <paramref name="targets"/> (Ctrl+V va dan boi nhieu
        /// dong cung luc), moi vi tri ROOT la mot lenh undo GOP rieng - undo 1 lan bo
        /// het moi vi tri cua LAN sao chep do.
        /// </summary>
        public List<TaskCopyResult> PasteTasks(IEnumerable<GanttTask> sources,
            IEnumerable<GanttTask> targets, TaskCopyOptions opt, out string error)
        {
            error = "";
            var results = new List<TaskCopyResult>();
            if (_disposed || opt == null) return results;
            var src = (sources ?? Enumerable.Empty<GanttTask>()).ToList();
            // Than -> goc ve truoc de vi tri ve sau khong bi lech do lan chen truoc.
            var ts = (targets ?? Enumerable.Empty<GanttTask>())
                .Where(t => t != null).Distinct().OrderByDescending(t => Project.Tasks.IndexOf(t)).ToList();
            if (ts.Count == 0) { error = "Chọn công tác làm vị trí dán."; return results; }

            var undos = new List<IGanttUndoCommand>();
            var errors = new List<string>();
            var anchors = new HashSet<GanttTask>(ReferenceEqualityComparer.Instance);
            foreach (var target in ts)
            {
                var plan = PlanPaste(src, target, opt);
                if (!plan.Ok) { errors.Add(plan.Error); continue; }
                // Hai vi tri dich trung nhau: tim toi 2 lan vi tri anh nhau, bo qua.
                if (!anchors.Add(plan.AsChild ? target : plan.Anchor)) continue;

                var r = CopyCore(plan.Sources, plan.InsertAt, plan.LevelShift, plan.NameOffset,
                    plan.FollowAfter, opt, "Dán", push: false, out var cmd);
                if (cmd != null) undos.Add(cmd);
                results.Add(r);
            }

            error = string.Join("\n", errors.Distinct());
            if (undos.Count == 1) PushUndoCommand(undos[0]);
            else if (undos.Count > 1)
                PushUndoCommand(new CompositeCopyUndoCommand(undos,
                    $"Dán công tác vào {undos.Count} vị trí"));

            if (results.Count > 0) SelectedTask = results[results.Count - 1].FirstNew;
            return results;
        }

        /// <summary>
        /// <paramref name="src"/> PHAI da theo thu tu hien thi trong cay.
        /// <paramref name="levelShift"/>: dich cap (Dán dich / Ctrl+V). <paramref name="nameOffset"/>:
        /// lech tu tang [NameMode=Tu tang]. <paramref name="followAfter"/>: chi so phap
        /// trien WBS noi tiep tu dau (null -> noi tiep goc). Khi status [push] la false,
        /// command undo duoc XUAT RA <paramref name="command"/> thay vi day vao lich su.
        /// </summary>
        private TaskCopyResult CopyCore(List<GanttTask> src, int insertAt, int levelShift,
                                        int nameOffset, DateTime? followAfter,
                                        TaskCopyOptions opt, string verb, bool push,
                                        out IGanttUndoCommand command)
        {
            command = null;
            int copies = Math.Clamp(opt.Copies, 1, CopyMaxCopies);
            if ((long)copies * src.Count > CopyMaxCreated)
                copies = Math.Max(1, CopyMaxCreated / src.Count);

            var result = new TaskCopyResult { Sources = src.Count, Copies = copies };
            var all = Project.Tasks;
            insertAt = Math.Clamp(insertAt, 0, all.Count);
            var srcIds = new HashSet<string>(src.Select(t => t.Id), StringComparer.Ordinal);
            var depsOf = Project.Dependencies.ToList()   // snapshot: tra tu vong duoi khong thay doi danh sach
                                .Where(d => srcIds.Contains(d.SuccessorId))
                                .ToLookup(d => d.SuccessorId, StringComparer.Ordinal);
            var cur = new Dictionary<string, GanttTask>(StringComparer.Ordinal);
            var wbs = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var t in all) { cur.TryAdd(t.Id, t); wbs.TryAdd(t.Id, t.WbsCode ?? ""); }

            int topLevel = src.Min(t => t.Level);       // do sau cua nhanh cha chung
            int ownLevel = src.FindIndex(t => t.Level == topLevel);
            string[] srcParts = wbs[src[ownLevel].Id].Split('.');
            string srcPath = topLevel == 0 ? "" : String.Join(".", srcParts.Take(topLevel));
            // Suffix WBS chi tang trong PHAM VI CUNG CHA (gop nhan luon == gan cu nay):
            // co dich chuyen cap thi ten/vi tri sau sap xep dai ngoai pham vi so gop.
            int ownIntro = 0;
            bool wbsAdd = levelShift == 0 && srcParts.Length > topLevel && int.TryParse(srcParts[topLevel], out ownIntro);
            GanttTask srcParent = ParentOfTask(all, src[ownLevel]);

            // Khuon dang = cac cong viec chi tiet (bo mo ta): dem song song voi tien do,
            // de > khoang do chi so mo + 1. Neu chi chon mo ta thi lay TAT CA cac mo ta.
            var prodSrc = src.Where(t => t.TaskType != TaskType.Summary).ToList();
            if (prodSrc.Count == 0) prodSrc = src;
            var prodStart = prodSrc.Min(t => t.Start).Date;
            var prodExtent = Math.Max(1, (int)((prodSrc.Max(t => t.Finish).Date - prodStart).TotalDays) + 1);
            int stepDays = Math.Max(1, prodExtent + opt.GapDays);
            int baseDays = followAfter is { } a
                ? (int)((a.Date - prodStart).TotalDays) + 1 + opt.GapDays
                : stepDays;   // khong doi: ban sao tiep theo roi ngoai tinh

            var kws = TaskCopyText.ParseKeywords(opt.IncrementKeywords);
            var copySets = new List<List<GanttTask>>(copies);

            for (int c = 1; c <= copies; c++)
            {
                var shift = TimeSpan.FromDays(baseDays + stepDays * (c - 1));
                var set = new List<GanttTask>(src.Count);
                foreach (var t in src)
                    set.Add(CloneTaskForCopy(t, c, shift, prodStart, opt, kws, levelShift, nameOffset));
                copySets.Add(set);
            }

            // ---- Chen & gan ket (chi nho ve undo) ----
            int at = insertAt;
            foreach (var set in copySets)
                foreach (var t in set)
                    all.Insert(at++, t);

            RebuildWbs(false);
            ExpandAncestors(all, copySets[0][0]);       // cac ban sao phai hien ngay

            var createdLinks = new List<TaskDependency>();
            if (opt.CopyPredecessors)
            {
                // Tra nguoi than theo WBS DA BIET (vong trong), ban sao neu co thi thay the.
                var byWbs = new Dictionary<string, GanttTask>(StringComparer.Ordinal);
                var pos = new Dictionary<GanttTask, int>(ReferenceEqualityComparer.Instance);
                for (int k = 0; k < all.Count; k++)
                {
                    var t = all[k];
                    pos[t] = k;
                    if (!string.IsNullOrEmpty(t.WbsCode)) byWbs.TryAdd(t.WbsCode, t);
                }
                Dictionary<string, List<GanttTask>> nameIndex = null;   // chi dung khi can tang ten nguoi than

                for (int c = 0; c < copies; c++)
                {
                    var set = copySets[c];
                    var setBySrc = new Dictionary<string, GanttTask>(StringComparer.Ordinal);
                    for (int i = 0; i < src.Count; i++) setBySrc[src[i].Id] = set[i];

                    int add = nameOffset + opt.IncrementStep * (c + 1);
                    int introAdd = 0;
                    bool wbsStep = wbsAdd && ParentOfTask(all, set[ownLevel]) == srcParent;
                    if (wbsStep)
                    {
                        var p = set[ownLevel].WbsCode.Split('.');
                        if (p.Length > topLevel && int.TryParse(p[topLevel], out int v)) introAdd = v - ownIntro;
                        else wbsStep = false;
                    }

                    for (int i = 0; i < src.Count; i++)
                    {
                        var nt = set[i];
                        var preds = depsOf[src[i].Id];
                        foreach (var d in preds)
                        {
                            GanttTask predST;
                            if (!cur.TryGetValue(d.PredecessorId, out predST))
                            { result.LinksSkipped++; continue; }

                            var predTarget = predST;
                            if (opt.PredMode == TaskCopyTextMode.AutoIncrement)
                            {
                                if (setBySrc.TryGetValue(predST.Id, out var inner)) predTarget = inner;
                                else
                                {
                                    GanttTask viaWbs = null;
                                    string wantWbs = null;
                                    if (wbsStep)
                                    {
                                        var predWbs = wbs.TryGetValue(predST.Id, out var w) ? w : predST.WbsCode;
                                        wantWbs = TaskCopyText.IncrementWbs(predWbs, topLevel, srcPath, introAdd);
                                        if (wantWbs != null) byWbs.TryGetValue(wantWbs, out viaWbs);
                                    }
                                    // WBS khong tang (khac cha, de tu nhap) hoac ma moi khong ton tai -> theo ten.
                                    viaWbs ??= FindByIncrementedName(
                                        predST, add, nt, kws, opt, nameIndex ??= BuildNameIndex(all), pos);
                                    if (viaWbs != null) predTarget = viaWbs;
                                    else if (wantWbs != null)
                                    {
                                        result.LinksSkipped++;
                                        if (result.Notes.Count < 8) result.Notes.Add(
                                            $"{nt.WbsCode} {nt.Name}: không có công tác mang mã {wantWbs} (từ {predST.WbsCode}{d.TypeStr}{d.LagStr}).");
                                        continue;
                                    }
                                }
                            }

                            if (predTarget == null || IsFamilyLink(predTarget, nt, null)) { result.LinksSkipped++; continue; }
                            var nd = AddDep(predTarget.Id, nt.Id, d.Type);
                            if (nd == null) { result.LinksSkipped++; continue; }
                            nd.LagDays = d.LagDays;
                            nd.LagElapsed = d.LagElapsed;
                            createdLinks.Add(nd);
                            result.LinksCreated++;
                        }
                    }
                }
            }

            RebuildWbs(true);
            RefreshVisible();

            var created = copySets.SelectMany(r => r).ToList();
            result.Created = created.Count;
            result.FirstCopyTasks.AddRange(copySets[0]);
            result.FirstNew = copySets[0][0];

            string desc = copies == 1
                ? $"{verb} {src.Count} công tác"
                : $"{verb} {src.Count} công tác x {copies} bản";
            var cmd = new CopyTasksUndoCommand(this, created, insertAt, createdLinks, desc, src[0]);
            if (push) PushUndoCommand(cmd);
            else command = cmd;

            SelectedTask = result.FirstNew;
            return result;
        }

        /// <summary>Dam bao moi cong tac cua khoi sao chep deu hien ra cay.</summary>
        private static void ExpandAncestors(IList<GanttTask> list, GanttTask t)
        {
            int ti = list.IndexOf(t);
            for (int level = t.Level, k = ti - 1; k >= 0 && level > 0; k--)
            {
                if (list[k].Level < level) { list[k].IsExpanded = true; level = list[k].Level; }
            }
        }

        private static string NameKey(string name) =>
            (name ?? "").Normalize(NormalizationForm.FormC).Trim();

        /// <summary>Chi muc phu ten => nguoi than, xay MOT LAN (did luc nhieu vong do).</summary>
        private static Dictionary<string, List<GanttTask>> BuildNameIndex(IList<GanttTask> all)
        {
            var map = new Dictionary<string, List<GanttTask>>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in all)
            {
                var key = NameKey(t.Name);
                if (key.Length == 0) continue;
                if (!map.TryGetValue(key, out var list)) map[key] = list = new List<GanttTask>();
                list.Add(t);
            }
            return map;
        }

        /// <summary>
        /// Nguoi than khi khong tra theo WBS: tim cong tac mang dung ten da tang, giong
        /// loai (ca hai la mo ta/ khac mo ta). Uu tien kieu bien trong nhom da sao chep
        /// va nam truoc nguoi than goc; khong thi lay loai dung ten o bat ky dau.
        /// </summary>
        private static GanttTask FindByIncrementedName(GanttTask predSrc, int add, GanttTask nt,
            IReadOnlyList<string> kws, TaskCopyOptions opt,
            Dictionary<string, List<GanttTask>> byName, Dictionary<GanttTask, int> idxOf)
        {
            if (add == 0) return null;
            // Khop trung dung tu ben, tang chi tinh tren chu so.
            string wantName = TaskCopyText.IncrementName(
                predSrc.Name, add, kws, opt.IncrementFallbackLastNumber);
            if (string.Equals(wantName, predSrc.Name, StringComparison.Ordinal))
                return null;                    // khong lay duoc so: coi nhu chua tim thay
            if (!byName.TryGetValue(NameKey(wantName), out var hits)) return null;

            idxOf.TryGetValue(nt, out int curIdx);
            bool wantSummary = predSrc.TaskType == TaskType.Summary;
            GanttTask inScope = null, anywhere = null;
            int inScopeIdx = -1;
            foreach (var h in hits)
            {
                if (ReferenceEquals(h, nt) || (h.TaskType == TaskType.Summary) != wantSummary) continue;
                anywhere ??= h;
                int k = idxOf.TryGetValue(h, out int v) ? v : -1;
                if (k >= 0 && k < curIdx && k > inScopeIdx) { inScope = h; inScopeIdx = k; }
            }
            return inScope ?? anywhere;
        }
    }
}
