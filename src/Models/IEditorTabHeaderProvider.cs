using System.Windows;

namespace GalvoFen.Models
{
    /// <summary>Editor tab whose own toolbar is shown in the editor's tab header area.</summary>
    public interface IEditorTabHeaderProvider
    {
        UIElement HeaderContent { get; }
    }
}
