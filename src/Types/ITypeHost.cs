namespace GalvoFen.Types;

/// <summary>Host ของ Type definition ที่จัดการใน Instance Manager.</summary>
public interface ITypeHost
{
    /// <summary>
    /// Id is read-only on hosts, so a host cannot change its type identity through this interface.
    /// </summary>
    string Id { get; }
    string Name { get; }
}
