/*
 * Builds the editor window entirely in code. InitializeComponent wires the control fields to
 * handlers defined elsewhere in the partial class, nests them in stack panels and grids using the
 * Layout helpers, and assigns the root DockPanel as Content. The header docks top and the status
 * bar docks bottom. The body fills the rest with three columns: types and steps, then drawing area
 * with table tabs, then properties, flex and issues. The helpers only create containers, plain
 * buttons, menu items and cell text boxes; none of them set text or headers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;

namespace GalvoFen.Evnovik
{
    /// 族編輯器版面：類型／步驟、繪圖區與表格分頁、屬性、伸縮、問題清單與底部按鈕列。
    public partial class FamilyEditWIN : Window
    {
        /// <summary>
        /// Field initializers run before the constructor body, so every control already exists when
        /// InitializeComponent attaches handlers and builds the tree.
        /// </summary>
        internal TextBlock TxtTitle = new TextBlock();
        internal TextBlock TxtTypesHead = new TextBlock();
        internal ListBox LstTypes = new ListBox();
        internal TextBlock TxtStepsHead = new TextBlock();
        internal ItemsControl LstSteps = new ItemsControl();
        internal FamilyEdit3DView V3Mini = new FamilyEdit3DView();
        /// <summary>
        /// Unlike the other center rows, this one is a field so other code can reach the tables row
        /// height. It gets the default star height here, sharing the space with the view row that
        /// SplitTables drags between.
        /// </summary>
        internal RowDefinition RowTables = new RowDefinition();
        internal RadioButton RbSelect = new RadioButton();
        internal RadioButton RbPlane = new RadioButton();
        internal RadioButton RbDim = new RadioButton();
        internal RadioButton RbRect = new RadioButton();
        internal RadioButton RbHole = new RadioButton();
        internal RadioButton RbPlan = new RadioButton();
        internal RadioButton RbFront = new RadioButton();
        internal RadioButton RbSide = new RadioButton();
        internal RadioButton Rb3D = new RadioButton();
        internal Button BtnFit = new Button();
        internal ToggleButton TgTables = new ToggleButton();
        internal FamilyEditCanvas Cv = new FamilyEditCanvas();
        internal FamilyEdit3DView V3 = new FamilyEdit3DView();
        internal Canvas CvOverlay = new Canvas();
        internal TextBox TxtInline = new TextBox();
        internal TextBlock TxtHint = new TextBlock();
        internal GridSplitter SplitTables = new GridSplitter();
        internal Border BoxTables = new Border();
        internal TabControl TabMain = new TabControl();
        internal TabItem TabParams = new TabItem();
        internal TextBlock TxtParamsHead = new TextBlock();
        internal DataGrid GridParams = new DataGrid();
        internal TabItem TabRules = new TabItem();
        internal DataGrid GridRules = new DataGrid();
        internal TabItem TabPlanes = new TabItem();
        internal TextBlock TxtPlanesHead = new TextBlock();
        internal DataGrid GridPlanes = new DataGrid();
        internal TextBlock TxtDimsHead = new TextBlock();
        internal DataGrid GridDims = new DataGrid();
        internal TabItem TabSolids = new TabItem();
        internal TextBlock TxtSolidsHead = new TextBlock();
        internal DataGrid GridSolids = new DataGrid();
        internal TextBlock TxtLoopHead = new TextBlock();
        internal ComboBox CmbLoop = new ComboBox();
        internal Button BtnCircle = new Button();
        internal DataGrid GridVerts = new DataGrid();
        internal TabItem TabLines = new TabItem();
        internal TextBlock TxtLinesHead = new TextBlock();
        internal DataGrid GridLines = new DataGrid();
        internal TextBlock TxtLineVertsHead = new TextBlock();
        internal DataGrid GridLineVerts = new DataGrid();
        internal TextBlock TxtPropsTitle = new TextBlock();
        internal TextBlock TxtPropsSub = new TextBlock();
        internal Button BtnPropRename = new Button();
        internal Button BtnPropDup = new Button();
        internal Button BtnPropDel = new Button();
        internal Grid PropsLib = new Grid();
        internal TextBox TxtName = new TextBox();
        internal TextBox TxtDesc = new TextBox();
        internal TextBox TxtAuthor = new TextBox();
        internal TextBlock TxtTpl = new TextBlock();
        internal TextBlock TxtFile = new TextBlock();
        internal ComboBox CbJoinMat = new ComboBox();
        internal TextBlock TxtJoinNote = new TextBlock();
        internal CheckBox CkLoadBearing = new CheckBox();
        internal TextBlock TxtLoadBearing = new TextBlock();
        internal TextBlock LblMatBy = new TextBlock();
        internal ComboBox CbMatBy = new ComboBox();
        internal TextBlock LblCore = new TextBlock();
        internal ComboBox CbCore = new ComboBox();
        internal TextBox TxtNmIdc = new TextBox();
        internal TextBox TxtNmOrigin = new TextBox();
        internal TextBlock TxtNmCode = new TextBlock();
        internal TextBox TxtNmMat = new TextBox();
        internal Button BtnNmMat = new Button();
        internal TextBox TxtNmSub = new TextBox();
        internal TextBlock TxtNmName = new TextBlock();
        internal Button BtnNmApply = new Button();
        internal TextBlock TxtNmNote = new TextBlock();
        internal Grid PropsPlane = new Grid();
        internal TextBlock TxtPlanePos = new TextBlock();
        internal TextBlock TxtPlaneNote = new TextBlock();
        internal Grid PropsDim = new Grid();
        internal TextBlock TxtDimValueLabel = new TextBlock();
        internal ComboBox CbDimLabel = new ComboBox();
        internal TextBlock TxtDimNow = new TextBlock();
        internal Grid PropsSolid = new Grid();
        internal Grid PropsLine = new Grid();
        internal TextBlock TxtFlexHead = new TextBlock();
        internal ToggleButton TgFlexPlay = new ToggleButton();
        internal ItemsControl LstFlex = new ItemsControl();
        internal Ellipse DotIssues = new Ellipse();
        internal TextBlock TxtIssuesHead = new TextBlock();
        internal Button BtnCheck = new Button();
        internal ListBox LstIssues = new ListBox();
        internal TextBlock TxtStatus = new TextBlock();
        internal Button BtnUndo = new Button();
        internal Button BtnRedo = new Button();
        internal Button BtnSave = new Button();
        internal Button BtnSaveAs = new Button();
        internal Button BtnLoad = new Button();
        internal Button BtnClose = new Button();

        /// <summary>
        /// PreviewKeyDown is hooked on the window itself; being a tunneling event, it sees keys
        /// before the focused child control.
        /// </summary>
        private void InitializeComponent()
        {
            PreviewKeyDown += Window_PreviewKeyDown;
            Closing += Window_Closing;

            // ── 標題列 ──
            var header = new DockPanel();
            var btnHeaderClose = LayoutButton(BtnClose_Click);
            DockPanel.SetDock(btnHeaderClose, Dock.Right);
            header.Children.Add(btnHeaderClose);
            header.Children.Add(TxtTitle);

            // ── 左欄：類型、步驟、3D 小視區 ──
            LstTypes.SelectionChanged += LstTypes_SelectionChanged;
            LstTypes.KeyDown += LstTypes_KeyDown;
            LstTypes.MouseDoubleClick += LstTypes_MouseDoubleClick;
            LstTypes.ContextMenu = LayoutMenu(BtnTypeAdd_Click, BtnTypeDup_Click, BtnTypeRename_Click, BtnTypeDefault_Click, BtnTypeDel_Click);
            var left = LayoutColumn(
                TxtTypesHead,
                LayoutRow(LayoutButton(BtnTypeAdd_Click), LayoutButton(BtnTypeDup_Click), LayoutButton(BtnTypeRename_Click),
                    LayoutButton(BtnTypeDefault_Click), LayoutButton(BtnTypeDel_Click)),
                LstTypes,
                TxtStepsHead,
                LstSteps,
                V3Mini);

            // ── 工具列：工具、視圖 ──
            foreach (var rb in new[] { RbSelect, RbPlane, RbDim, RbRect, RbHole }) rb.Checked += Tool_Checked;
            foreach (var rb in new[] { RbPlan, RbFront, RbSide, Rb3D }) rb.Checked += View_Checked;
            BtnFit.Click += BtnFit_Click;
            TgTables.Click += TgTables_Click;
            var toolbar = LayoutRow(
                LayoutRow(RbSelect, RbPlane, RbDim, RbRect, RbHole),
                LayoutRow(RbPlan, RbFront, RbSide, Rb3D),
                BtnFit,
                TgTables);

            // ── 繪圖區 ──
            TxtInline.KeyDown += TxtInline_KeyDown;
            TxtInline.LostFocus += TxtInline_LostFocus;
            CvOverlay.Children.Add(TxtInline);
            var view = new Grid();
            view.Children.Add(Cv);
            view.Children.Add(V3);
            view.Children.Add(CvOverlay);
            view.Children.Add(TxtHint);

            // ── 表格分頁 ──
            TabMain.SelectionChanged += TabMain_SelectionChanged;

            GridParams.KeyDown += GridParams_KeyDown;
            GridParams.ContextMenu = LayoutMenu(BtnParamAdd_Click, BtnParamRename_Click, BtnParamDel_Click);
            TabParams.Content = LayoutColumn(
                TxtParamsHead,
                LayoutRow(LayoutButton(BtnParamAdd_Click), LayoutButton(BtnParamRename_Click), LayoutButton(BtnParamDel_Click)),
                GridParams);

            GridRules.KeyDown += GridRules_KeyDown;
            TabRules.Content = LayoutColumn(
                LayoutRow(LayoutButton(BtnRuleAdd_Click), LayoutButton(BtnRuleDel_Click)),
                GridRules);

            GridPlanes.KeyDown += GridPlanes_KeyDown;
            GridPlanes.SelectionChanged += GridGeo_SelectionChanged;
            GridPlanes.ContextMenu = LayoutMenu(BtnPlaneAdd_Click, BtnPlaneRename_Click, BtnDimAdd_Click, BtnPlaneDel_Click);
            GridDims.KeyDown += GridDims_KeyDown;
            GridDims.SelectionChanged += GridGeo_SelectionChanged;
            GridDims.ContextMenu = LayoutMenu(BtnDimAdd_Click, BtnEqAdd_Click, BtnDimDel_Click);
            TabPlanes.Content = LayoutColumn(
                TxtPlanesHead,
                LayoutRow(LayoutButton(BtnPlaneAdd_Click), LayoutButton(BtnPlaneRename_Click), LayoutButton(BtnPlaneDel_Click)),
                GridPlanes,
                TxtDimsHead,
                LayoutRow(LayoutButton(BtnDimAdd_Click), LayoutButton(BtnEqAdd_Click), LayoutButton(BtnDimDel_Click)),
                GridDims);

            GridSolids.KeyDown += GridSolids_KeyDown;
            GridSolids.SelectionChanged += GridSolids_SelectionChanged;
            GridSolids.ContextMenu = LayoutMenu(BtnSolidAdd_Click, BtnSolidDup_Click, BtnSolidRename_Click, BtnSolidDel_Click);
            CmbLoop.SelectionChanged += CmbLoop_SelectionChanged;
            BtnCircle.Click += BtnCircle_Click;
            GridVerts.KeyDown += GridVerts_KeyDown;
            GridVerts.SelectionChanged += GridVerts_SelectionChanged;
            GridVerts.ContextMenu = LayoutMenu(BtnVertAdd_Click, BtnVertUp_Click, BtnVertDown_Click, BtnVertDel_Click);
            TabSolids.Content = LayoutColumn(
                TxtSolidsHead,
                LayoutRow(LayoutButton(BtnSolidAdd_Click), LayoutButton(BtnSolidDup_Click), LayoutButton(BtnSolidRename_Click), LayoutButton(BtnSolidDel_Click)),
                GridSolids,
                TxtLoopHead,
                LayoutRow(CmbLoop, LayoutButton(BtnHoleAdd_Click), LayoutButton(BtnHoleDel_Click), BtnCircle),
                LayoutRow(LayoutButton(BtnVertAdd_Click), LayoutButton(BtnVertDel_Click), LayoutButton(BtnVertUp_Click), LayoutButton(BtnVertDown_Click)),
                GridVerts);

            GridLines.KeyDown += GridLines_KeyDown;
            GridLines.SelectionChanged += GridLines_SelectionChanged;
            GridLines.ContextMenu = LayoutMenu(BtnLineAdd_Click, BtnLineDup_Click, BtnLineRename_Click, BtnLineDel_Click);
            GridLineVerts.KeyDown += GridLineVerts_KeyDown;
            GridLineVerts.SelectionChanged += GridLineVerts_SelectionChanged;
            GridLineVerts.ContextMenu = LayoutMenu(BtnLineVertAdd_Click, BtnLineVertUp_Click, BtnLineVertDown_Click, BtnLineVertDel_Click);
            TabLines.Content = LayoutColumn(
                TxtLinesHead,
                LayoutRow(LayoutButton(BtnLineAdd_Click), LayoutButton(BtnLineDup_Click), LayoutButton(BtnLineRename_Click), LayoutButton(BtnLineDel_Click)),
                GridLines,
                TxtLineVertsHead,
                LayoutRow(LayoutButton(BtnLineVertAdd_Click), LayoutButton(BtnLineVertDel_Click), LayoutButton(BtnLineVertUp_Click), LayoutButton(BtnLineVertDown_Click)),
                GridLineVerts);

            TabMain.Items.Add(TabParams);
            TabMain.Items.Add(TabRules);
            TabMain.Items.Add(TabPlanes);
            TabMain.Items.Add(TabSolids);
            TabMain.Items.Add(TabLines);
            BoxTables.Child = TabMain;

            SplitTables.ResizeDirection = GridResizeDirection.Rows;
            SplitTables.HorizontalAlignment = HorizontalAlignment.Stretch;
            SplitTables.Height = 4;

            var center = new Grid();
            center.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            center.RowDefinitions.Add(new RowDefinition());
            center.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            center.RowDefinitions.Add(RowTables);
            LayoutPlace(center, toolbar, 0, 0);
            LayoutPlace(center, view, 1, 0);
            LayoutPlace(center, SplitTables, 2, 0);
            LayoutPlace(center, BoxTables, 3, 0);

            // ── 屬性 ──
            BtnPropRename.Click += BtnPropRename_Click;
            BtnPropDup.Click += BtnPropDup_Click;
            BtnPropDel.Click += BtnPropDel_Click;
            TxtName.LostFocus += TxtName_LostFocus;
            TxtName.KeyDown += TxtCommit_KeyDown;
            TxtDesc.LostFocus += TxtDesc_LostFocus;
            TxtDesc.KeyDown += TxtCommit_KeyDown;
            TxtAuthor.LostFocus += TxtAuthor_LostFocus;
            TxtAuthor.KeyDown += TxtCommit_KeyDown;
            CbJoinMat.SelectionChanged += CbJoinMat_SelectionChanged;
            CkLoadBearing.Click += CkLoadBearing_Click;
            CbMatBy.SelectionChanged += CbMatBy_SelectionChanged;
            CbCore.SelectionChanged += CbCore_SelectionChanged;
            foreach (var nameBox in new[] { TxtNmIdc, TxtNmOrigin, TxtNmMat, TxtNmSub })
            {
                nameBox.LostFocus += TxtNm_LostFocus;
                nameBox.KeyDown += TxtCommit_KeyDown;
            }
            BtnNmMat.Click += BtnNmMat_Click;
            BtnNmApply.Click += BtnNmApply_Click;
            LayoutFill(PropsLib,
                TxtName, TxtDesc, TxtAuthor, TxtTpl, TxtFile,
                CbJoinMat, TxtJoinNote,
                LayoutRow(CkLoadBearing, TxtLoadBearing),
                LblMatBy, CbMatBy,
                LblCore, CbCore,
                LayoutRow(TxtNmIdc, TxtNmOrigin, TxtNmCode),
                LayoutRow(TxtNmMat, BtnNmMat, TxtNmSub),
                TxtNmName, BtnNmApply, TxtNmNote);
            LayoutFill(PropsPlane, LayoutCellBox(), TxtPlanePos, TxtPlaneNote);
            CbDimLabel.SelectionChanged += CbDimLabel_SelectionChanged;
            LayoutFill(PropsDim, TxtDimValueLabel, LayoutCellBox(), CbDimLabel, TxtDimNow);
            LayoutFill(PropsSolid, LayoutCellBox(), LayoutCellBox(), LayoutButton(BtnPropTables_Click), LayoutButton(BtnPropHole_Click));
            LayoutFill(PropsLine, LayoutCellBox(), LayoutCellBox(), LayoutCellBox(), LayoutButton(BtnPropTables_Click));
            var props = LayoutColumn(
                TxtPropsTitle, TxtPropsSub,
                LayoutRow(BtnPropRename, BtnPropDup, BtnPropDel),
                PropsLib, PropsPlane, PropsDim, PropsSolid, PropsLine);

            // ── 伸縮 ──
            TgFlexPlay.Click += TgFlexPlay_Click;
            var flex = LayoutColumn(
                LayoutRow(TxtFlexHead, LayoutButton(BtnParamAdd_Click), TgFlexPlay),
                LstFlex);

            // ── 問題 ──
            BtnCheck.Click += BtnCheck_Click;
            LstIssues.MouseDoubleClick += LstIssues_MouseDoubleClick;
            var issues = LayoutColumn(
                LayoutRow(DotIssues, TxtIssuesHead, BtnCheck),
                LstIssues);

            var right = new ScrollViewer { Content = LayoutColumn(props, flex, issues) };

            var body = new Grid();
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            body.ColumnDefinitions.Add(new ColumnDefinition());
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            LayoutPlace(body, left, 0, 0);
            LayoutPlace(body, center, 0, 1);
            LayoutPlace(body, right, 0, 2);

            // ── 狀態列與按鈕 ──
            BtnUndo.Click += BtnUndo_Click;
            BtnRedo.Click += BtnRedo_Click;
            BtnSave.Click += BtnSave_Click;
            BtnSaveAs.Click += BtnSaveAs_Click;
            BtnLoad.Click += BtnLoad_Click;
            BtnClose.Click += BtnClose_Click;
            var status = new DockPanel();
            var actions = LayoutRow(BtnUndo, BtnRedo, BtnSave, BtnSaveAs, BtnLoad, BtnClose);
            DockPanel.SetDock(actions, Dock.Right);
            status.Children.Add(actions);
            status.Children.Add(TxtStatus);

            var root = new DockPanel();
            DockPanel.SetDock(header, Dock.Top);
            DockPanel.SetDock(status, Dock.Bottom);
            root.Children.Add(header);
            root.Children.Add(status);
            root.Children.Add(body);
            Content = root;
        }

        /// <summary>
        /// Returns a bare button with only its click handler attached; each call makes a new
        /// button, so one handler can back several buttons.
        /// </summary>
        private static Button LayoutButton(RoutedEventHandler click)
        {
            var button = new Button();
            button.Click += click;
            return button;
        }

        /// <summary>
        /// Adds one MenuItem per handler, in argument order, which can differ from the matching
        /// button row (vertex menus put Up and Down before Del).
        /// </summary>
        private static ContextMenu LayoutMenu(params RoutedEventHandler[] clicks)
        {
            var menu = new ContextMenu();
            foreach (var click in clicks)
            {
                var item = new MenuItem();
                item.Click += click;
                menu.Items.Add(item);
            }
            return menu;
        }

        /// <summary>
        /// An instance method because it attaches the instance handler CellBox_KeyDown. The
        /// returned boxes are stored in no field, so they are reachable only through the tree.
        /// </summary>
        private TextBox LayoutCellBox()
        {
            var box = new TextBox();
            box.KeyDown += CellBox_KeyDown;
            return box;
        }

        /// <summary>
        /// A horizontal StackPanel gives each child its desired width; nothing is stretched to fill
        /// the row.
        /// </summary>
        private static StackPanel LayoutRow(params UIElement[] items)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var item in items) panel.Children.Add(item);
            return panel;
        }

        /// <summary>
        /// Children stack in argument order, which fixes the top-to-bottom order of every section
        /// built with it.
        /// </summary>
        private static StackPanel LayoutColumn(params UIElement[] items)
        {
            var panel = new StackPanel { Orientation = Orientation.Vertical };
            foreach (var item in items) panel.Children.Add(item);
            return panel;
        }

        /// <summary>
        /// The wrapping column carries no row or column setting, so it lands in cell 0,0 of the
        /// target grid.
        /// </summary>
        private static void LayoutFill(Grid grid, params UIElement[] items)
        {
            grid.Children.Add(LayoutColumn(items));
        }

        /// <summary>
        /// Row and column are attached properties read by the parent grid, so they can be set
        /// before the child is added. A UIElement can have only one parent; adding an element that
        /// is already in the tree throws, which is why each control field is placed exactly once.
        /// </summary>
        private static void LayoutPlace(Grid grid, UIElement item, int row, int column)
        {
            Grid.SetRow(item, row);
            Grid.SetColumn(item, column);
            grid.Children.Add(item);
        }
    }
}
