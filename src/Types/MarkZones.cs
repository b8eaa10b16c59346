namespace GalvoFen.Types;

/// <summary>
/// Vùng Ký hiệu của họ: Ký hiệu tự động là «mã vùng + chữ» (TypeMarkAuto.Code), nên mỗi vùng có dãy riêng.
/// 1 tường chắn đất · 2 hệ chống · 3 rào, cổng, đường, biển · 4 điện nước · 5 thiết bị thư viện. 0 = họ không có vùng.
/// </summary>
public static class MarkZones
{
    static readonly string[][] Zones =
    {
        new[] { RetainingFamilies.Sheet, RetainingFamilies.Dw, RetainingFamilies.Pw },
        new[] { ShoringFamilies.Kp, ShoringFamilies.Waler, ShoringFamilies.Strut, ShoringFamilies.Brk },
        new[] { SiteFamilies.Fence, SiteFamilies.Gate, SiteFamilies.Road, SiteFamilies.Led, SiteFamilies.Text },
        new[] { SiteFamilies.Water, SiteFamilies.Drain, SiteFamilies.Channel, SiteFamilies.Cable, SiteFamilies.Elec },
    };
    const int LibZone = 5;

    /// Họ thiết bị của thư viện (mỗi hạng mục thư viện một họ, mã "lib:…").
    public static bool IsLib(string family) => !string.IsNullOrEmpty(family) && family.StartsWith(LibTypeSource.FamilyPrefix, System.StringComparison.Ordinal);

    /// Họ của phần địa hình (tường chắn đất, hệ chống).
    public static bool IsTerrain(string family) => ZoneOf(family) is 1 or 2;

    public static int ZoneOf(string family)
    {
        if (string.IsNullOrEmpty(family)) return 0;
        for (int z = 0; z < Zones.Length; z++) if (System.Array.IndexOf(Zones[z], family) >= 0) return z + 1;
        return IsLib(family) ? LibZone : 0;
    }

    public static int ZoneOfType(TypeDef t) => t == null ? 0 : ZoneOf(t.Family);

    /// Thứ tự của họ trong vùng: các loại cùng họ đánh liền nhau, theo thứ tự họ trong vùng.
    public static int OrderOfType(TypeDef t)
    {
        int z = ZoneOfType(t);
        return z >= 1 && z <= Zones.Length ? System.Array.IndexOf(Zones[z - 1], t.Family) : 0;
    }
}
