/*
 * Checks how PlanViewDef derives the view kind, sheet id, type tag and titles from the prefix of
 * its Key: top, lv:, sheet:, sec:, dv: and co:. It also checks how PlanViewService.RootOf walks
 * Parent links. The second test adds child views to the shared Children list and removes them in
 * finally. It needs that list because whether a dv: or co: view is section-like depends on the
 * root found there.
 */
using GalvoFen.Plan;
using Xunit;

namespace GalvoFen.Tests.Plan;

public class PlanViewDefTests
{
    [Fact]
    public void Key_prefixes_decide_the_view_kind_and_the_sheet_id()
    {
        var top = new PlanViewDef { Key = "top", Name = "Mặt bằng tổng" };
        Assert.True(top.IsTop && top.IsTopLike);
        // A top view is tagged SITE, a level view STR, and a sheet gets no tag.
        Assert.Equal("SITE", top.TypeTag);

        var lv = new PlanViewDef { Key = "lv:Tầng 2", Name = "Tầng 2" };
        Assert.False(lv.IsTop || lv.IsSheet || lv.IsChild || lv.IsSectionLike);
        Assert.Equal("STR", lv.TypeTag);
        // TabTitle is an icon for the kind, a space and the display name.
        Assert.Equal("🗺 Tầng 2", lv.TabTitle);

        var sheet = new PlanViewDef { Key = "sheet:ab12", Name = "MẶT BẰNG", Number = "TMB-01" };
        Assert.True(sheet.IsSheet);
        // SheetId is the key text after sheet:, and it is empty for any other key.
        Assert.Equal("ab12", sheet.SheetId);
        Assert.Equal("", lv.SheetId);
        // Display joins Number and Name with " - ".
        Assert.Equal("TMB-01 - MẶT BẰNG", sheet.Display);
        Assert.Equal("📄 TMB-01 - MẶT BẰNG", sheet.TabTitle);
        Assert.Equal("", sheet.TypeTag);

        var sec = new PlanViewDef { Key = "sec:s1", Name = "1-1" };
        Assert.True(sec.IsSection && sec.IsSectionLike && !sec.IsElevation);
        Assert.Equal("✂ 1-1", sec.TabTitle);
        var elev = new PlanViewDef { Key = "sec:e1", Name = "Mặt đứng Bắc", Elev = true };
        // A key with the same sec: prefix is an elevation when Elev is true.
        Assert.True(elev.IsElevation);
        Assert.Equal("⌂ Mặt đứng Bắc", elev.TabTitle);
    }

    [Fact]
    public void Children_and_callouts_follow_their_root_through_the_parent_chain()
    {
        // dv:b is a copy of dv:a, which is a copy of section sec:x; a callout drawn on dv:b counts as on a section.
        PlanViewService.Children.Add(new PlanViewDef { Key = "dv:t_a", Parent = "sec:t_x", Name = "A" });
        PlanViewService.Children.Add(new PlanViewDef { Key = "dv:t_b", Parent = "dv:t_a", Name = "B", Independent = true });
        PlanViewService.Children.Add(new PlanViewDef { Key = "dv:t_p", Parent = "lv:T1", Name = "P" });
        try
        {
            // RootOf follows dv:t_b to dv:t_a to sec:t_x, stopping at a key that has no child
            // entry.
            Assert.Equal("sec:t_x", PlanViewService.RootOf("dv:t_b"));
            Assert.Equal("lv:T1", PlanViewService.RootOf("dv:t_p"));
            // A key that is not in Children is its own root.
            Assert.Equal("dv:t_missing", PlanViewService.RootOf("dv:t_missing"));

            var b = new PlanViewDef { Key = "dv:t_b", Parent = "dv:t_a", Independent = true };
            // Independent makes a child not dependent. It stays section-like because its root is a
            // section, and it is tagged SEC.
            Assert.True(b.IsChild && b.IsSectionLike && !b.IsDependent);
            Assert.Equal("SEC", b.TypeTag);

            var dep = new PlanViewDef { Key = "dv:t_p", Parent = "lv:T1" };
            // A dependent child of a level view is not section-like and has no tag.
            Assert.True(dep.IsDependent && !dep.IsSectionLike);
            Assert.Equal("", dep.TypeTag);

            var co = new PlanViewDef { Key = "co:c1", Parent = "dv:t_b", Name = "C1", Scale = 20 };
            Assert.True(co.IsCallout && co.ParentIsSection && co.IsSectionLike);
            // A callout's Display adds its scale as "(1:20)" after three spaces.
            Assert.Equal("C1   (1:20)", co.Display);
            Assert.Equal("DET", co.TypeTag);
        }
        finally
        {
            // Each added entry is removed by key, so the shared list is left as it was found.
            foreach (var k in new[] { "dv:t_a", "dv:t_b", "dv:t_p" })
                PlanViewService.Children.Remove(PlanViewService.Children.First(c => c.Key == k));
        }
    }
}
