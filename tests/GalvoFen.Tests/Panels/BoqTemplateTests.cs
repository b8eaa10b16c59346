/*
 * Covers BoQ templates, line-item override tracking and bid package export. BoqTemplateService
 * reads and writes templates in the folder it is given. A BoqInstance is created from the built-in
 * NRM2 template and extended. It is then saved as a user template, reloaded through a new service,
 * and saved again under the same id. BoqTenderExcelExportService writes one file for each bidder
 * into a folder.
 */
using GalvoFen.Models;
using GalvoFen.Services;
using Xunit;

namespace GalvoFen.Tests.Panels;

/// <summary>BoQ from templates: the panel's "Tạo từ mẫu" and "Lưu" (save as reusable template) jobs.</summary>
public class BoqTemplateTests
{
    [Fact]
    public void Saved_boq_becomes_a_template_that_new_boqs_are_created_from_and_is_overwritten_on_resave()
    {
        var dir = Directory.CreateTempSubdirectory("boqtpl_").FullName;
        try
        {
            var service = new BoqTemplateService(dir);
            var nrm2 = service.All().Single(t => t.StandardCode == BoqStandardCode.NRM2);
            // NRM2 has 41 classification nodes. The added node therefore takes Order 41, the next
            // position, and its parent is the eleventh node, index 10.
            Assert.Equal(41, nrm2.ClassificationTree.Count);

            var boq = BoqInstance.CreateFromTemplate(nrm2, "P1", "Nhà xưởng");
            boq.ClassificationTree.Add(new BoqClassificationNode { Code = "11.1", Name = "Bê tông móng", Unit = "m³", ParentId = boq.ClassificationTree[10].Id, Order = 41 });
            // Both optional arguments are null here. Passing an existing template id as the third
            // argument, as the resave below does, overwrites that template instead of adding a new
            // one.
            var saved = service.SaveInstanceAsTemplate(boq, null, null);

            // A new service over the same folder shows that the template was written to disk, not
            // only held in memory.
            var again = new BoqTemplateService(dir).All().Single(t => t.Id == saved.Id);
            Assert.False(again.IsBuiltIn);
            Assert.Equal("Nhà xưởng", again.Name);
            var copy = BoqInstance.CreateFromTemplate(again, "P2");
            var child = copy.ClassificationTree.Single(n => n.Code == "11.1");
            // The parent link still resolves inside the copy: the child's ParentId points at the
            // node named "In-situ concrete works".
            Assert.Equal("In-situ concrete works", copy.ClassificationTree.Single(n => n.Id == child.ParentId).Name);
            Assert.Equal(7, copy.ColumnDefinitions.Count);

            boq.Name = "Nhà xưởng B";
            var resaved = service.SaveInstanceAsTemplate(boq, null, saved.Id);
            Assert.Equal(saved.Id, resaved.Id);
            // The resave keeps the id and produces Version 2, and the folder still holds exactly
            // one template that is not built in.
            Assert.Equal(2, resaved.Version);
            Assert.Single(service.All(), t => !t.IsBuiltIn);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void A_typed_quantity_is_a_manual_override_but_a_recalculated_one_is_not()
    {
        var line = new BoqLineItem();
        // While IsResolverContext is true, setting Quantity counts as a computed value and does
        // not mark an override. The flag is reset before the typed value is set.
        line.IsResolverContext = true;
        line.Quantity = 12.5;
        line.IsResolverContext = false;
        Assert.False(line.IsManuallyOverridden);

        line.Quantity = 14;
        Assert.True(line.IsManuallyOverridden);
    }

    [Fact]
    public void Issuing_to_two_bidders_of_the_same_name_writes_a_file_for_each()
    {
        var dir = Directory.CreateTempSubdirectory("boqbid_").FullName;
        try
        {
            var boq = new BoqInstance { Name = "Nhà xưởng" };
            boq.LineItems.Add(new BoqLineItem { Code = "1", Description = "Bê tông móng", Unit = "m³", Quantity = 10 });
            var package = new BoqBidPackage { Name = "Gói 1" };
            package.Bidders.Add(new BoqBidder { Name = "Công ty A" });
            package.Bidders.Add(new BoqBidder { Name = "Công ty A" });

            var result = new BoqTenderExcelExportService().ExportBidPackage(boq, package, dir);

            Assert.True(result.AllSucceeded);
            // The two bidders have the same name but must still get separate file paths, so the
            // export keeps the files apart even when names collide.
            Assert.Equal(2, result.BidderResults.Select(r => r.FilePath).Distinct().Count());
            Assert.All(result.BidderResults, r => Assert.True(File.Exists(r.FilePath)));
        }
        finally { Directory.Delete(dir, true); }
    }
}
