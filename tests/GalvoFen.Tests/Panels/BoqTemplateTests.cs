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
            Assert.Equal(41, nrm2.ClassificationTree.Count);

            var boq = BoqInstance.CreateFromTemplate(nrm2, "P1", "Nhà xưởng");
            boq.ClassificationTree.Add(new BoqClassificationNode { Code = "11.1", Name = "Bê tông móng", Unit = "m³", ParentId = boq.ClassificationTree[10].Id, Order = 41 });
            var saved = service.SaveInstanceAsTemplate(boq, null, null);

            var again = new BoqTemplateService(dir).All().Single(t => t.Id == saved.Id);
            Assert.False(again.IsBuiltIn);
            Assert.Equal("Nhà xưởng", again.Name);
            var copy = BoqInstance.CreateFromTemplate(again, "P2");
            var child = copy.ClassificationTree.Single(n => n.Code == "11.1");
            Assert.Equal("In-situ concrete works", copy.ClassificationTree.Single(n => n.Id == child.ParentId).Name);
            Assert.Equal(7, copy.ColumnDefinitions.Count);

            boq.Name = "Nhà xưởng B";
            var resaved = service.SaveInstanceAsTemplate(boq, null, saved.Id);
            Assert.Equal(saved.Id, resaved.Id);
            Assert.Equal(2, resaved.Version);
            Assert.Single(service.All(), t => !t.IsBuiltIn);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void A_typed_quantity_is_a_manual_override_but_a_recalculated_one_is_not()
    {
        var line = new BoqLineItem();
        line.IsResolverContext = true;
        line.Quantity = 12.5;
        line.IsResolverContext = false;
        Assert.False(line.IsManuallyOverridden);

        line.Quantity = 14;
        Assert.True(line.IsManuallyOverridden);
    }
}
