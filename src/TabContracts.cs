using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace GalvoFen
{
    /// <summary>Tab content that shows its own ribbon or toolbar in the editor's header area.</summary>
    public interface IEditorTabHeaderProvider
    {
        UIElement HeaderContent { get; }
    }

    /// <summary>Tab content that answers the quick-access toolbar itself (pin a button, run a stored command).</summary>
    public interface IQuickAccessHost
    {
        QuickAccessItem? QuickItemFor(Button b);
        bool RunQuick(string cmd);
    }

    /// <summary>Per-tab undo/redo for the fixed top bar; History returns null when the tab keeps no step list.</summary>
    public interface ITabUndo
    {
        bool CanUndo { get; }
        bool CanRedo { get; }
        string UndoTip { get; }
        string RedoTip { get; }
        void Undo();
        void Redo();
        IReadOnlyList<(string, Action)>? History(bool undo);
    }

    /// <summary>Refresh and Dim of the fixed top bar for plan, section and sheet tabs.</summary>
    public interface ITabViewCmds
    {
        bool CanRefresh { get; }
        bool CanDim { get; }
        void RunRefresh();
        void RunDim();
    }
}
