using GalvoFen.Types;
using Xunit;

namespace GalvoFen.Tests.Evnovik;

public class TypeStoreTests
{
    [Fact]
    public void TypeStore_RoundTripKeepsScalarValuesAndDropsNonFinite()
    {
        var s = new TypeStore { Types = { new TypeDef { Id = "t1", Family = "sheet", Name = "SP-III", TypeMark = "1A",
            Values = new() { ["w"] = 400.0, ["n"] = 3, ["on"] = true, ["s"] = "x", ["bad"] = double.NaN, ["none"] = null } } } };
        var back = TypeStore.Parse(s.ToJson())!;
        var t = Assert.Single(back.Types);
        Assert.Equal("1A", t.TypeMark);
        Assert.Equal(400.0, t.Values["w"]);
        Assert.Equal(3.0, t.Values["n"]);
        Assert.Equal(true, t.Values["on"]);
        Assert.Equal("x", t.Values["s"]);
        Assert.Null(t.Values["bad"]);
        Assert.Null(TypeStore.Parse("{not json"));
    }
}
