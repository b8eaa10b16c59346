/*
 * Tests the material library store by sending it put and delete messages with JSON payloads and
 * checking what List returns. Each test points the static TestDir at a fresh temp folder, and
 * Dispose resets it and deletes the folder, so each test starts empty.
 */
using System.Text.Json;
using GalvoFen.Views;
using Xunit;

namespace GalvoFen.Tests.Views;

public class MatLibStoreTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "galvofen-matlib-" + Guid.NewGuid().ToString("N"));

    public MatLibStoreTests() => MatLibStore.TestDir = _dir;

    public void Dispose()
    {
        MatLibStore.TestDir = null;
        try { Directory.Delete(_dir, true); } catch { }
    }

    private static JsonElement Msg(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void User_material_is_put_listed_with_its_image_and_deleted()
    {
        const string png = "data:image/png;base64,iVBORw0KGgo=";
        // The image arrives as a data URL, and List reports it as a path under matlib/uabc1
        // instead of the inline data.
        MatLibStore.OnMessage("matLibPut", Msg("{\"req\":1,\"id\":\"uabc1\",\"t\":5," +
            "\"m\":{\"id\":\"uabc1\",\"name\":\"Gạch đỏ\"},\"imgs\":{\"u:uabc1:base\":\"" + png + "\"}}"), null);
        var items = MatLibStore.List();
        var item = Assert.Single(items)!.AsObject();
        Assert.Equal("uabc1", (string?)item["id"]);
        Assert.StartsWith("matlib/uabc1/base.png", (string?)item["imgs"]!["u:uabc1:base"]);

        MatLibStore.OnMessage("matLibDel", Msg("{\"req\":2,\"id\":\"uabc1\"}"), null);
        Assert.Empty(MatLibStore.List());
    }

    [Fact]
    public void Unsafe_ids_and_invalid_materials_are_not_stored()
    {
        // One put has a path-like id and the other a material with an empty id. Neither is stored,
        // and no folder is created for the second.
        MatLibStore.OnMessage("matLibPut", Msg("{\"id\":\"../x\",\"m\":{\"id\":\"a\",\"name\":\"b\"}}"), null);
        MatLibStore.OnMessage("matLibPut", Msg("{\"id\":\"uabc2\",\"m\":{\"id\":\"\",\"name\":\"b\"}}"), null);
        Assert.Empty(MatLibStore.List());
        Assert.False(Directory.Exists(Path.Combine(_dir, "uabc2")));
    }
}
