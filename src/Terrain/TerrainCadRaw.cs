using System.Text.Json;

namespace GalvoFen.Terrain;

/// <summary>
/// Kết quả đọc file DWG/DXF thô: toàn bộ hình học ở mọi layer, không lọc —
/// người dùng tick layer sau đó. Tọa độ giữ nguyên hệ gốc. Số tập trung ở mảng phẳng
/// để chuyển sang JS/Three nhẹ.
/// </summary>
public sealed class TerrainCadRaw
{
    /// <summary>Tổng số giá trị số tối đa trả về; quá thì cắt và để Truncated (tránh nổ bộ nhớ).</summary>
    public const int MaxNumbers = 1_500_000;

    /// <summary>Số entity đã duyệt.</summary>
    public int Entities { get; set; }

    /// <summary>true nếu vượt MaxNumbers mà bị cắt.</summary>
    public bool Truncated { get; set; }

    /// <summary>Bảng layer (kể cả layer giữ điểm nhưng không có entity trực quan).</summary>
    public List<string> Layers { get; } = new();

    /// <summary>Point cloud: stride 4 (x,y,z,iLayer).</summary>
    public List<double> Pts { get; } = new();

    /// <summary>Nhãn text: mảng [ghi chú, x, y, z, iLayer, rotate, height].</summary>
    public List<object[]> Txt { get; } = new();

    /// <summary>Khối ghi chú (point block): [tên khối, x, y, z, iLayer, rotateDeg, scaleX].</summary>
    public List<object[]> Ins { get; } = new();

    /// <summary>Đường tròn: stride 4 (cx,cy,cz,r*1000).</summary>
    public List<double> Cir { get; } = new();

    /// <summary>Polyline: mảng số [nV,iLayer,x,y,z,...].</summary>
    public List<double[]> Lin { get; } = new();

    /// <summary>Lưới 3D: mảng số [x1,y1,z1,x2,y2,z2,x3,y3,z3,iLayer,x4,y4,z4] (stride 13).</summary>
    public List<double> Fac { get; } = new();

    /// <summary>Khung (minX,minY,minZ,maxX,maxY,maxZ); null nếu chưa gán.</summary>
    public double[] Box { get; set; }

    /// <summary>Xref lồng (tên file).</summary>
    public List<string> Xrefs { get; } = new();

    /// <summary>Tên file gốc (để hiển thị + CRS).</summary>
    public string FileName { get; set; } = "";

    /// <summary>Tổng số phần tử hình học đã gom.</summary>
    public int Count => Pts.Count / 4 + Txt.Count + Ins.Count + Cir.Count / 4 + Lin.Count + Fac.Count / 13;

    /// <summary>Đóng gói thành JSON gửi sang trang Three.js.</summary>
    public string ToJson() => JsonSerializer.Serialize(new
    {
        Layers, Pts, Txt, Ins, Cir, Lin, Fac,
    });
}
