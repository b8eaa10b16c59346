using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvoFen.Phasing
{
    public readonly record struct PhaseEnd(DateTime? End, bool Lost, string Text);

    /// <summary>Một task đọc từ tiến độ, chỉ mang giá trị.</summary>
    public readonly record struct PhaseSourceTask(string Id, string Name, int Level, bool IsMilestone,
        DateTime Finish, string AnchorRef, string AnchorLabel);

    /// <summary>Cây và các phép nối của giai đoạn thi công. Không đụng UI, không đụng
    /// persistence.</summary>
    public static class PhaseTree
    {
        /// <summary>Chuẩn hoá trước khi dùng cây: id rỗng/trùng thì cấp id khác, ParentId
        /// rỗng/không hợp lệ/vòng lặp thì coi là gốc. Sửa trực tiếp danh sách gốc.</summary>
        public static void Normalize(List<ProjectPhase> list)
        {
            var seen = new Dictionary<string, ProjectPhase>(StringComparer.Ordinal);
            foreach (ProjectPhase p in list)
            {
                if (string.IsNullOrEmpty(p.Id) || seen.ContainsKey(p.Id))
                {
                    // Duplicate or empty ids get a fresh 8-hex-digit id taken from a new Guid; the
                    // first phase seen keeps the original id, later duplicates are renamed.
                    p.Id = Guid.NewGuid().ToString("N")[..8];
                }
                seen[p.Id] = p;
            }
            foreach (ProjectPhase p in list)
            {
                // A null ParentId becomes empty so the later loops can read Length and use it as a
                // dictionary key.
                p.ParentId ??= "";
                // A parent that points at itself or at an id not in the list makes the phase a
                // root.
                if (p.ParentId.Length > 0 && (p.ParentId == p.Id || !seen.ContainsKey(p.ParentId)))
                {
                    p.ParentId = "";
                }
            }
            foreach (ProjectPhase p in list)
            {
                var chain = new HashSet<string>(StringComparer.Ordinal) { p.Id };
                string cur = p.ParentId;
                // Walks up the ancestors; revisiting an id means a cycle, and only the phase whose
                // walk found it is cut loose, which is enough to break that cycle for the later
                // phases.
                while (cur.Length > 0)
                {
                    if (!chain.Add(cur))
                    {
                        p.ParentId = "";
                        break;
                    }
                    // Safe lookup: the previous loop left every non-empty ParentId pointing at an
                    // existing id.
                    cur = seen[cur].ParentId;
                }
            }
            // Rebuilds the list in depth-first order, parents directly followed by their whole
            // subtree, which Block, PrevSibling and NextSibling rely on; siblings keep their
            // relative order.
            var k = Kids(list);
            var res = new List<ProjectPhase>(list.Count);
            void Add(string parent)
            {
                if (!k.TryGetValue(parent, out var ls)) return;
                foreach (ProjectPhase p in ls)
                {
                    res.Add(p);
                    Add(p.Id);
                }
            }
            Add("");
            list.Clear();
            list.AddRange(res);
        }

        /// <summary>
        /// Groups phases by ParentId in list order; roots sit under the empty key.
        /// </summary>
        private static Dictionary<string, List<ProjectPhase>> Kids(List<ProjectPhase> list)
        {
            var dict = new Dictionary<string, List<ProjectPhase>>(StringComparer.Ordinal);
            foreach (ProjectPhase p in list)
            {
                string key = p.ParentId ?? "";
                if (!dict.TryGetValue(key, out var ls))
                {
                    dict[key] = ls = new List<ProjectPhase>();
                }
                ls.Add(p);
            }
            return dict;
        }

        /// <summary>Index và số dòng của khối con cháu liên tục ngay sau dòng p.</summary>
        public static (int Start, int Count) Block(List<ProjectPhase> list, ProjectPhase p)
        {
            // Assumes the depth-first order from Normalize: the subtree is the run of rows whose
            // parent is already inside it. Returns (-1, 0) when p is not in the list.
            int start = list.IndexOf(p);
            if (start < 0) return (-1, 0);
            var inTree = new HashSet<string>(StringComparer.Ordinal) { p.Id };
            int end = start + 1;
            while (end < list.Count && inTree.Contains(list[end].ParentId ?? ""))
            {
                inTree.Add(list[end].Id);
                end++;
            }
            return (start, end - start);
        }

        private static ProjectPhase? PrevSibling(List<ProjectPhase> list, ProjectPhase p)
        {
            for (int i = list.IndexOf(p) - 1; i >= 0; i--)
            {
                ProjectPhase o = list[i];
                // Reaching the parent row first means p is its first child and has no previous
                // sibling.
                if (o.Id == p.ParentId) return null;
                if (o.ParentId == p.ParentId) return o;
            }
            return null;
        }

        private static ProjectPhase? NextSibling(List<ProjectPhase> list, ProjectPhase p)
        {
            var (s, c) = Block(list, p);
            // The row right after p's block is a sibling only if it has the same parent; otherwise
            // p is the last child.
            if (s < 0 || s + c >= list.Count) return null;
            ProjectPhase o = list[s + c];
            return o.ParentId == p.ParentId ? o : null;
        }

        /// <summary>Đổi chỗ khối p với anh em ngay trên nó. Không qua nhảy cấp cha.</summary>
        public static bool MoveUp(List<ProjectPhase> list, ProjectPhase p)
        {
            ProjectPhase? o = PrevSibling(list, p);
            if (o == null) return false;
            var (s, c) = Block(list, p);
            // Moves p together with its whole subtree, then inserts the block where o stood, so
            // o's block follows it.
            List<ProjectPhase> mine = list.GetRange(s, c);
            list.RemoveRange(s, c);
            list.InsertRange(list.IndexOf(o), mine);
            return true;
        }

        public static bool MoveDown(List<ProjectPhase> list, ProjectPhase p)
        {
            ProjectPhase? o = NextSibling(list, p);
            // Moving down is the next sibling moving up over p.
            return o != null && MoveUp(list, o);
        }

        /// <summary>Thụt vào: làm con của anh em ngay trên.</summary>
        public static bool Indent(List<ProjectPhase> list, ProjectPhase p)
        {
            ProjectPhase? o = PrevSibling(list, p);
            if (o == null) return false;
            // p becomes the last child of o; Normalize places it and its subtree after o's
            // existing children.
            p.ParentId = o.Id;
            Normalize(list);
            return true;
        }

        /// <summary>Thoát ra: lên cùng mức cha, đứng ngay sau khối cha. Con cháu ở lại trong p.</summary>
        public static bool Outdent(List<ProjectPhase> list, ProjectPhase p)
        {
            if (string.IsNullOrEmpty(p.ParentId)) return false;
            string pid = p.ParentId;
            ProjectPhase? par = list.FirstOrDefault(x => x.Id == pid);
            var (s, c) = Block(list, p);
            // Anh em đứng sau p trong khối cha trở thành con của p.
            int pe = par == null ? s : Block(list, par).Start;
            int pc = par == null ? 0 : Block(list, par).Count;
            // Siblings after p inside the parent's block are reparented under p, so p keeps its
            // position in date order; p's own children are untouched.
            for (int i = s + c; i < pe + pc; i++)
            {
                if (list[i].ParentId == pid) list[i].ParentId = p.Id;
            }
            // With a missing parent p becomes a root.
            p.ParentId = par?.ParentId ?? "";
            Normalize(list);
            return true;
        }

        public static int Level(List<ProjectPhase> list, ProjectPhase p)
        {
            Dictionary<string, ProjectPhase> by = list.ToDictionary(x => x.Id, StringComparer.Ordinal);
            int n = 0;
            string cur = p.ParentId ?? "";
            // Giới hạn 64 chỉ để chặn treo.
            while (cur.Length > 0 && by.TryGetValue(cur, out ProjectPhase? par) && n < 64)
            {
                n++;
                cur = par.ParentId ?? "";
            }
            return n;
        }

        /// <summary>Sắp xếp trong từng nhóm anh em để ngày kết thúc tăng dần; cấu trúc cây giữ nguyên.</summary>
        public static void SortByDate(List<ProjectPhase> list, Func<ProjectPhase, DateTime?> end)
        {
            Normalize(list);
            var k = Kids(list);
            // Giai đoạn cha đi kèm hậu duệ xa nhất của nó; giai đoạn chưa tới ngày thì tính ở cuối.
            var key = new Dictionary<string, DateTime>(StringComparer.Ordinal);
            DateTime KeyOf(ProjectPhase p)
            {
                if (key.TryGetValue(p.Id, out DateTime v)) return v;
                // A parent's key is the latest key of its children, recursively; a phase without
                // an end sorts last as DateTime.MaxValue. Results are memoised per id.
                v = k.TryGetValue(p.Id, out List<ProjectPhase>? ls) && ls.Count > 0
                    ? ls.Max(KeyOf)
                    : end(p) ?? DateTime.MaxValue;
                return key[p.Id] = v;
            }
            var res = new List<ProjectPhase>(list.Count);
            void Add(string parent)
            {
                if (!k.TryGetValue(parent, out List<ProjectPhase>? ls)) return;
                // OrderBy is stable, so siblings with equal keys keep their previous order.
                foreach (ProjectPhase p in ls.OrderBy(KeyOf))
                {
                    res.Add(p);
                    Add(p.Id);
                }
            }
            Add("");
            list.Clear();
            list.AddRange(res);
        }

        /// <summary>Tính khoảng thời gian của từng giai đoạn. Dòng đầu là khoảng trước ngày khởi công; giai đoạn
        /// lá chạy từ cuối giai đoạn trước tới mốc kết thúc của nó; giai đoạn cha phủ toàn bộ các con.</summary>
        public static List<PhaseWindow> Compute(List<ProjectPhase> list, DateTime start0,
            Func<ProjectPhase, PhaseEnd> resolve)
        {
            // Row 0 is the open window before start0; its End is start0 and its inclusive EndDate
            // is the day before.
            var res = new List<PhaseWindow>
            {
                new() { Phase = null, Start = DateTime.MinValue, End = start0,
                    EndDate = start0.AddDays(-1), AnchorText = "Trước ngày khởi công" },
            };
            Dictionary<string, List<ProjectPhase>> kids = Kids(list);
            DateTime prev = start0;
            if (kids.TryGetValue("", out List<ProjectPhase>? roots))
            {
                // Windows chain: each leaf starts where the previous placed leaf ended, in tree
                // order, so list order matters.
                foreach (ProjectPhase p in roots) Place(p, 0);
            }
            return res.ToList();

            void Place(ProjectPhase p, int level)
            {
                int idx = res.Count;
                // Reserves the parent's slot so it appears before its children; it is filled once
                // the children are placed.
                res.Add(null!);
                if (kids.TryGetValue(p.Id, out var ks) && ks.Count > 0)
                {
                    // Giai đoạn cha: phủ cả vòng vừa đi qua, không tự giữ anchorDate.
                    DateTime s = prev;
                    foreach (ProjectPhase c in ks) Place(c, level + 1);
                    DateTime e = prev;
                    bool flagged = false;
                    for (int i = idx + 1; i < res.Count; i++)
                    {
                        // The parent is flagged when any descendant row is out of order or has
                        // lost its anchor.
                        if (res[i].OutOfOrder || res[i].AnchorLost) flagged = true;
                    }
                    res[idx] = new PhaseWindow
                    {
                        Phase = p, Level = level, IsParent = true, ChildCount = ks.Count,
                        Start = s, End = e, EndDate = e > s ? e.AddDays(-1) : null,
                        AnchorText = $"Gồm {ks.Count} giai đoạn con" + (flagged ? ", có mốc cần xem lại" : "")
                    };
                    return;
                }
                PhaseEnd r = resolve(p);
                DateTime ended;
                if (r.End is not { } v)
                {
                    // Without an end date the leaf is empty, Start equals End.
                    ended = prev;
                }
                else
                {
                    // The end is inclusive, so the exclusive End is the next day: Mar 10 gives End
                    // = Mar 11.
                    ended = v.Date.AddDays(1);
                }
                DateTime end = ended;
                DateTime? endDate = r.End;
                // A milestone earlier than the previous leaf's end is clamped to prev, so the
                // window is empty and marked out of order.
                bool outOfOrder = r.End is { } eIn && eIn.Date.AddDays(1) < prev;
                if (end < prev) end = prev;
                res[idx] = new PhaseWindow
                {
                    Phase = p, Level = level, Start = prev, End = end, EndDate = endDate,
                    AnchorLost = r.Lost, OutOfOrder = outOfOrder,
                    AnchorText = outOfOrder ? r.Text + ". Sớm hơn giai đoạn trước nên rỗng" : r.Text
                };
                prev = end;
            }
        }

        private sealed class Node
        {
            public PhaseSourceTask T;
            public List<Node> Kids { get; } = new();
        }

        // Dựng cây theo Level; bỏ qua mốc và task không có id.
        private static List<Node> BuildTree(IReadOnlyList<PhaseSourceTask> tasks)
        {
            var roots = new List<Node>();
            var stack = new Stack<Node>();
            foreach (PhaseSourceTask t in tasks)
            {
                if (t.IsMilestone || string.IsNullOrEmpty(t.Id)) continue;
                while (stack.Count > 0 && stack.Peek().T.Level >= t.Level) stack.Pop();
                var node = new Node { T = t };
                if (stack.Count == 0) roots.Add(node);
                else stack.Peek().Kids.Add(node);
                stack.Push(node);
            }
            // Chỉ có một gốc duy nhất thì bỏ gốc đó, lấy các con của nó.
            while (roots.Count == 1 && roots[0].Kids.Count > 0) roots = roots[0].Kids;
            return roots;
        }

        public static int SourceDepth(IReadOnlyList<PhaseSourceTask> tasks)
        {
            static int D(List<Node> ns) => ns.Count == 0 ? 0 : 1 + ns.Max(n => D(n.Kids));
            return D(BuildTree(tasks));
        }

        /// <summary>Danh sách giai đoạn phẳng mới từ tiến độ. ParentId giữ cấu trúc cây, anh em xếp theo
        /// ngày kết thúc, chỉ lấy tới độ sâu depth.</summary>
        public static List<ProjectPhase> FromSchedule(IReadOnlyList<PhaseSourceTask> tasks, int depth)
        {
            var res = new List<ProjectPhase>();
            void Gen(List<Node> nodes, string parentId, string prefix, int d)
            {
                int i = 1;
                // Siblings are numbered by Finish: GĐ1, GĐ2 at the top, then GĐ1.1, GĐ1.2 below.
                foreach (Node n in nodes.OrderBy(x => x.T.Finish))
                {
                    string code = prefix.Length == 0 ? "GĐ" + i : prefix + "." + i;
                    var p = new ProjectPhase
                    {
                        Code = code, Name = n.T.Name, ParentId = parentId,
                        AnchorRef = n.T.AnchorRef, CachedEnd = n.T.Finish.Date, AnchorLabel = n.T.AnchorLabel
                    };
                    res.Add(p);
                    // d starts at 1, so depth 1 keeps only the top level; deeper tasks are
                    // dropped, not flattened.
                    if (d < depth && n.Kids.Count > 0) Gen(n.Kids, p.Id, code, d + 1);
                    i++;
                }
            }
            Gen(BuildTree(tasks), "", "", 1);
            return res;
        }
    }
}
