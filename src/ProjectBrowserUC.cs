/*
 * Holds the per-instance state of the project browser control: the right-clicked node, selection
 * and reveal targets, the view model, hook flags and drag tracking. It also holds a static weak
 * list of every instance and a shared warning brush. The Family tree region adds the message-box
 * caption and a Win32 cursor-position import.
 */
#nullable enable

using System.Windows;
using System.Windows.Controls;
using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;
using Window = System.Windows.Window;
using GalvoFen.Browsers;

using GalvoFen.Types;


namespace GalvoFen
{
    public partial class ProjectBrowserUC : System.Windows.Controls.UserControl
    {
        private TreeViewItem _ctxTvi;   // node that was right-clicked (for context menu handlers)

        private bool _selectingByRightClick;
        private bool _syncingTreeSelection;
        private BrowserItem _anchorItem;
        private string _revealKey;
        private TreeViewItem _revealNode;
        private ProjectBrowserVM _vm;
        private bool _wiredDialog;
        private bool _hookedFilter;
        private bool _hookedOrg;
        private bool _wasFiltering;
        private Point _dragStart;
        private object _dragItem;
        private bool _dragging;
        /// <summary>Every browser created (weakly held), so a reveal can reach each one on screen.</summary>
        private static readonly System.Collections.Generic.List<System.WeakReference<ProjectBrowserUC>> _live = new();
        private static readonly Brush DangerBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC6, 0x28, 0x28));

        #region Family tree

        /// <summary>
        /// Caption used by FamWarn for the Family tree's warning boxes.
        /// </summary>
        private const string FamTitle = "Family";

        /// <summary>
        /// Win32 GetCursorPos fills the cursor's screen position in pixels and returns false on
        /// failure.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetCursorPos(out PtNative p);


        private FamNode _retDrag;


        /// <summary>
        /// Sequential layout with two ints matches the Win32 POINT struct that GetCursorPos writes
        /// into.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct PtNative { public int X, Y; }


        #endregion

    }
}
