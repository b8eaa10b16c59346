using System.Text.Json;

namespace GalvoFen.Anim4D;

public static partial class SiteCreate
{
    /// <summary>
    /// The one command the settings bar applies to; null when none is running.
    /// </summary>
    private static Cur? _cur;
    /// <summary>
    /// Cleared by LibraryChanged and rebuilt by Libs().
    /// </summary>
    private static List<LibChoice>? _libs;
    private static bool _libHooked;

    /// <summary>
    /// On marks the entry currently in use in the picker.
    /// </summary>
    public sealed record Choice(string Key, string Name, string Tip, bool On);

    public sealed record LibChoice(string Id, string Name, string Group, string Sub,
                            int GroupOrder, int SubOrder, bool IsPlant, string Tip);

    /// <summary>Lệnh đang chỉnh; tin nhắn của khung mang Key khác thì bỏ qua.</summary>
    private sealed class Cur
    {
        /// <summary>
        /// Set once by NewCur; it tells a live command apart from one that was replaced.
        /// </summary>
        public string Key = "";
        public string Cmd = "";
        /// <summary>
        /// Type id, "t:"-prefixed route key or library id, depending on Cmd.
        /// </summary>
        public string? Arg;
        public string? Family;     // ptype: họ của loại
        public SiteLayoutVM? Vm;   // trồng: giữ riêng, không chạm vùng cây của panel
        public bool Win;           // trồng chạy trong panel Site
    }
}
