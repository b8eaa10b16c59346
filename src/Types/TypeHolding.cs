namespace GalvoFen.Types;

/// <summary>วิธีที่ host เก็บค่าของ Type.</summary>
public enum TypeHolding
{
    /// <summary>
    /// CopyToHost keeps the values in the host, while IdOnly keeps just a reference to the type.
    /// </summary>
    CopyToHost,   // คัดลอกค่าไปเก็บใน host
    IdOnly,       // เก็บแค่ id อ้างอิง
}
