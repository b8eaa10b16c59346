using System.Windows;
using System.Windows.Controls;
using GalvoFen.Anim4D;
using GalvoFen.Evnovik;
using GalvoFen.Types;
using GalvoFen.Models;
namespace GalvoFen.Plan {
	public partial class PlanViewTabUC : UserControl, IEditorTabHeaderProvider, ILiveTab, IQuickAccessHost, ITabUndo, ITabViewCmds {
	}
}
