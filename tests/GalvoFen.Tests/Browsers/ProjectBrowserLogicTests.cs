/*
 * Checks the project browser's naming and search helpers: copy names that count past names already
 * taken, rename checks against other tables, and accent-folded search over the model tree.
 */
using GalvoFen.Browsers;
using Xunit;

namespace GalvoFen.Tests.Browsers;

public class ProjectBrowserLogicTests
{
    [Fact]
    public void Copy_name_counts_on_past_taken_names_and_an_existing_suffix()
    {
        var taken = new[] { "Cột (2)", "cột (3)" };
        // Taken names match without regard to case, so "cột (3)" counts and the copy takes 4. A
        // base already ending in "(5)" loses that suffix and continues from 6. A blank base falls
        // back to the default table name.
        Assert.Equal("Cột (4)", ProjectBrowserLogic.CopyName("Cột", taken));
        Assert.Equal("Dầm (6)", ProjectBrowserLogic.CopyName("Dầm (5)", taken));
        Assert.Equal("Bảng thống kê (2)", ProjectBrowserLogic.CopyName("  ", taken));
    }

    [Fact]
    public void Check_name_refuses_blank_and_another_tables_name_but_keeps_its_own()
    {
        var others = new (string?, string?)[] { ("a", "Thép sàn"), ("b", "Bê tông") };
        // CheckName returns null when the name is accepted and a message otherwise. A blank name,
        // or another table's name after trimming and case folding, is refused; table "a" may keep
        // its own name.
        Assert.NotNull(ProjectBrowserLogic.CheckName(" ", "a", others));
        Assert.NotNull(ProjectBrowserLogic.CheckName("THÉP SÀN ", "b", others));
        Assert.Null(ProjectBrowserLogic.CheckName("Thép sàn", "a", others));
    }

    [Fact]
    public void Search_folds_accents_and_keeps_the_level_of_a_matching_family()
    {
        // Fold lowercases, strips diacritics including đ, trims, and collapses inner spaces to
        // one.
        Assert.Equal("duong cap", ProjectBrowserLogic.Fold("  Đường   Cấp "));
        var family = new BrowserItem { Group = Group.Family, Name = "Cửa đi", Type = "IfcDoor" };
        var level = new BrowserItem { Group = Group.Level, Name = "Tầng 1" };
        level.Browers.Add(family);
        var model = new BrowserItem { Group = Group.Model, Name = "KT" };
        model.Browers.Add(level);
        var q = ProjectBrowserLogic.Fold("cua");
        // A model is accepted when an item beneath it matches the folded query, and the level
        // holding the matching family is kept as well.
        Assert.True(ProjectBrowserLogic.AcceptModel(q, model));
        Assert.True(ProjectBrowserLogic.AcceptLinkChild(q, model, model, level));
        Assert.False(ProjectBrowserLogic.AcceptModel(ProjectBrowserLogic.Fold("mái"), model));
    }
}
