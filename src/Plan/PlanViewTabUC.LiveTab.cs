/*
 * Connects the plan view to the live-tab contract by reporting its visibility.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using QuestPDF.Fluent;
using WinPath = System.IO.Path;
namespace GalvoFen.Plan;
public partial class PlanViewTabUC : UserControl, IEditorTabHeaderProvider, ILiveTab, IQuickAccessHost, ITabUndo, ITabViewCmds
{
    /// <summary>
    /// Forwards WPF IsVisible, which is false whenever the control or an ancestor is hidden.
    /// </summary>
    bool ILiveTab.IsVisible => IsVisible;
}
