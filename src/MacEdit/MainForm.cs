/*
 * Main window of the macro editor. The model lives in a CEvaluator bound to the parameter,
 * expression, object, segment and order list views, and a CMacroDrawingContext draws it on
 * DrawPan. The constructor works in a fixed order: it picks the UI culture from a binary config
 * file, creates the resource manager, builds the controls, creates the evaluator, captures row
 * styles, and finally creates the drawing context. The name generators probe numbered candidates
 * against the evaluator until one is free. ParseCmdLineArgs drives a batch run in this order: load
 * the macro, export the parameter list, import parameter values and recalculate, then write the
 * burn path.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.ComponentModel;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MacroEvaluator;
using System.Threading;

namespace MacEdit
{
	public partial class MainForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Designer-created controls. The page handlers read each model element back from the Tag
		/// of its list view row.
		/// </summary>
		private System.Windows.Forms.SplitContainer WinSplitterMain;
		private System.Windows.Forms.TabControl MainTabCtrl;
		private System.Windows.Forms.TabPage ParametersPage;
		private System.Windows.Forms.TabPage ObjectsPage;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox ParamNameEd;
		private System.Windows.Forms.TextBox ParamDefValEd;
		private System.Windows.Forms.ListView ParamsView;
		private System.Windows.Forms.ColumnHeader NameCol;
		private System.Windows.Forms.ColumnHeader DefValCol;
		private System.Windows.Forms.ColumnHeader UnitCol;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.ComboBox ParamUnitsCombo;
		private System.Windows.Forms.Button AddParamBtn;
		private System.Windows.Forms.Button DownParamBtn;
		private System.Windows.Forms.Button UpParamBtn;
		private System.Windows.Forms.Button DeleteParamBtn;
		private System.Windows.Forms.ListView ObjectsView;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.GroupBox RefPtParsGrp;
		private System.Windows.Forms.ImageList ObjectsImgList;
		private System.Windows.Forms.ImageList ObjectsStateImgs;
		private System.Windows.Forms.ContextMenuStrip ObjectsPopupMenu;
		private System.Windows.Forms.ToolStripMenuItem NewObjectItem;
		private System.Windows.Forms.ToolStripMenuItem NewPointItem;
		private System.Windows.Forms.ToolStripMenuItem NewLineItem;
		private System.Windows.Forms.ToolStripMenuItem NewCircleItem;
		private System.Windows.Forms.ToolStripMenuItem DeleteObjectItem;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.TextBox ObjectNameEd;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.GroupBox RefPtPlacementGrp;
		private System.Windows.Forms.RadioButton RefPtOnCircleRBtn;
		private System.Windows.Forms.RadioButton RefPtOnLineRBtn;
		private System.Windows.Forms.RadioButton RefPtByCoordRBtn;
		private System.Windows.Forms.RadioButton RefPtAsPolarOfsRBtn;
		private System.Windows.Forms.RadioButton RefPtAsCarthOfsRBtn;
		private System.Windows.Forms.GroupBox RefPtCoordGrp;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Label label9;
		private System.Windows.Forms.GroupBox LineParsGrp;
		private System.Windows.Forms.GroupBox Line1PtGrp;
		private System.Windows.Forms.Label label10;
		private System.Windows.Forms.Label label11;
		private System.Windows.Forms.Label label12;
		private System.Windows.Forms.Label label13;
		private System.Windows.Forms.GroupBox LinePlacementGrp;
		private System.Windows.Forms.RadioButton LineByPtAngleLineRBtn;
		private System.Windows.Forms.RadioButton LineByPtSlopeRBtn;
		private System.Windows.Forms.RadioButton LineBy2CirclesRBtn;
		private System.Windows.Forms.RadioButton LineByPtCircleRBtn;
		private System.Windows.Forms.RadioButton LineBy2PtsRBtn;
		private System.Windows.Forms.GroupBox CircleParsGrp;
		private System.Windows.Forms.GroupBox CircleCenterPtGrp;
		private System.Windows.Forms.Label label14;
		private System.Windows.Forms.Label label15;
		private System.Windows.Forms.Label label16;
		private System.Windows.Forms.Label label17;
		private System.Windows.Forms.GroupBox CirclePlacementGrp;
		private System.Windows.Forms.RadioButton CircleByPtCircleRBtn;
		private System.Windows.Forms.RadioButton CircleByPtLineRBtn;
		private System.Windows.Forms.RadioButton CircleByCircleCircleRadiusRBtn;
		private System.Windows.Forms.RadioButton CircleByLineLineRadiusRBtn;
		private System.Windows.Forms.RadioButton CircleByPtRadiusRBtn;
		private System.Windows.Forms.GroupBox RefPtOfsGrp;
		private System.Windows.Forms.Label label22;
		private System.Windows.Forms.Label label23;
		private System.Windows.Forms.Label label24;
		private System.Windows.Forms.Label label25;
		private System.Windows.Forms.GroupBox RefPtBasePtGrp;
		private System.Windows.Forms.Label label18;
		private System.Windows.Forms.Label label19;
		private System.Windows.Forms.Label label20;
		private System.Windows.Forms.Label label21;
		private System.Windows.Forms.GroupBox RefPtPolarOfsGrp;
		private System.Windows.Forms.Label label26;
		private System.Windows.Forms.Label label27;
		private System.Windows.Forms.Label label28;
		private System.Windows.Forms.Label label29;
		private System.Windows.Forms.GroupBox RefPtCirclePlacementGrp;
		private System.Windows.Forms.RadioButton RefPtOnCircleInAngleRBtn;
		private System.Windows.Forms.RadioButton RefPtCircleCircleIntersectRBtn;
		private System.Windows.Forms.GroupBox RefPtIntersectLineGrp;
		private System.Windows.Forms.Label label33;
		private System.Windows.Forms.ComboBox RefPtLineLineIntersectEd;
		private System.Windows.Forms.GroupBox RefPtCircCircIntersectGrp;
		private System.Windows.Forms.Label label31;
		private System.Windows.Forms.ComboBox RefPtCircCircIntersectNoEd;
		private System.Windows.Forms.Label label30;
		private System.Windows.Forms.ComboBox RefPtCircleCircleIntersectEd;
		private System.Windows.Forms.GroupBox RefPtDistGrp;
		private System.Windows.Forms.Label label35;
		private System.Windows.Forms.Label label32;
		private System.Windows.Forms.Label label34;
		private System.Windows.Forms.ComboBox RefPtLineBasePtEd;
		private System.Windows.Forms.GroupBox RefPtLinePlacementGrp;
		private System.Windows.Forms.RadioButton RefPtDistanceOnLineRBtn;
		private System.Windows.Forms.RadioButton RefPtLineCircleIntersectRBtn;
		private System.Windows.Forms.RadioButton RefPtLineLineIntersectRBtn;
		private System.Windows.Forms.GroupBox RefPtAngleDistGrp;
		private System.Windows.Forms.Label label36;
		private System.Windows.Forms.Label label37;
		private System.Windows.Forms.Label label38;
		private System.Windows.Forms.ComboBox RefPtCircleBasePtEd;
		private System.Windows.Forms.GroupBox RefPtLineCircIntersectGrp;
		private System.Windows.Forms.Label label39;
		private System.Windows.Forms.ComboBox RefPtLineCircleIntersectNoEd;
		private System.Windows.Forms.Label label40;
		private System.Windows.Forms.ComboBox RefPtLineCircleIntersectEd;
		private System.Windows.Forms.GroupBox LineBasePtGrp;
		private System.Windows.Forms.Label label41;
		private System.Windows.Forms.Label label42;
		private System.Windows.Forms.Label label43;
		private System.Windows.Forms.Label label44;
		private System.Windows.Forms.GroupBox Line2PtGrp;
		private System.Windows.Forms.Label label45;
		private System.Windows.Forms.Label label46;
		private System.Windows.Forms.Label label47;
		private System.Windows.Forms.Label label48;
		private System.Windows.Forms.GroupBox LineSlopeGrp;
		private System.Windows.Forms.Label label49;
		private System.Windows.Forms.Label label50;
		private System.Windows.Forms.GroupBox LineRefLineGrp;
		private System.Windows.Forms.Label label51;
		private System.Windows.Forms.ComboBox LineRefLineEd;
		private System.Windows.Forms.Label label53;
		private System.Windows.Forms.Label LineRefLineLab;
		private System.Windows.Forms.GroupBox Line2TangCirclesGrp;
		private System.Windows.Forms.Label label55;
		private System.Windows.Forms.ComboBox Line2TangCircTangNoEd;
		private System.Windows.Forms.Label label56;
		private System.Windows.Forms.ComboBox LineTangCirc1Ed;
		private System.Windows.Forms.GroupBox LinePointCircleGrp;
		private System.Windows.Forms.Label label52;
		private System.Windows.Forms.ComboBox LineTangCircTangNoEd;
		private System.Windows.Forms.Label label54;
		private System.Windows.Forms.ComboBox LineTangCircEd;
		private System.Windows.Forms.Label label57;
		private System.Windows.Forms.ComboBox LineTangCirc2Ed;
		private System.Windows.Forms.GroupBox CircleRadiusGrp;
		private System.Windows.Forms.Label label58;
		private System.Windows.Forms.Label label59;
		private System.Windows.Forms.GroupBox CircleTangentCircleGrp;
		private System.Windows.Forms.ComboBox CircleTangentCircleTangentNoEd;
		private System.Windows.Forms.ComboBox CircleTangentCircleEd;
		private System.Windows.Forms.Label label63;
		private System.Windows.Forms.Label label64;
		private System.Windows.Forms.GroupBox CircleTangentLineGrp;
		private System.Windows.Forms.Label label61;
		private System.Windows.Forms.ComboBox CircleTangentLineEd;
		private System.Windows.Forms.GroupBox Circle2LinesRadiusGrp;
		private System.Windows.Forms.ComboBox Circle2LinesLine2Ed;
		private System.Windows.Forms.ComboBox Circle2LinesLine1Ed;
		private System.Windows.Forms.Label label65;
		private System.Windows.Forms.Label label66;
		private System.Windows.Forms.Label label62;
		private System.Windows.Forms.ComboBox Circle2LinesPlacementNoEd;
		private System.Windows.Forms.Label label67;
		private System.Windows.Forms.Label label68;
		private System.Windows.Forms.GroupBox Circle2CirclesRadiusGrp;
		private System.Windows.Forms.Label label60;
		private System.Windows.Forms.ComboBox Circle2CircsIntPlacementNoEd;
		private System.Windows.Forms.Label label69;
		private System.Windows.Forms.Label label70;
		private System.Windows.Forms.ComboBox Circle2CircsIntCirc2Ed;
		private System.Windows.Forms.ComboBox Circle2CircsIntCirc1Ed;
		private System.Windows.Forms.Label label71;
		private System.Windows.Forms.Label label72;
		private System.Windows.Forms.TabPage SegmentsPage;
		private System.Windows.Forms.TabPage OrderPage;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.TextBox SegNameEd;
		private System.Windows.Forms.ListView SegmentsView;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.Label label73;
		private System.Windows.Forms.Label label74;
		private System.Windows.Forms.Label label75;
		private System.Windows.Forms.Label label76;
		private System.Windows.Forms.ComboBox SegBaseObjEd;
		private System.Windows.Forms.Label label77;
		private System.Windows.Forms.ComboBox SegEndPtEd;
		private System.Windows.Forms.ComboBox SegStartPtEd;
		private System.Windows.Forms.CheckBox SegFlameOnChBox;
		private System.Windows.Forms.GroupBox groupBox4;
		private System.Windows.Forms.RadioButton SegCompNoneRBtn;
		private System.Windows.Forms.RadioButton SegCompLeftRBtn;
		private System.Windows.Forms.RadioButton SegCompRightRBtn;
		private System.Windows.Forms.GroupBox groupBox3;
		private System.Windows.Forms.RadioButton SegDirPlusRBtn;
		private System.Windows.Forms.RadioButton SegDirMinusRBtn;
		private System.Windows.Forms.Button DownSegmentBtn;
		private System.Windows.Forms.Button UpSegmentBtn;
		private System.Windows.Forms.Button DeleteSegmentBtn;
		private System.Windows.Forms.Button AddSegmentBtn;
		private System.Windows.Forms.ListView SegOrderView;
		private System.Windows.Forms.ColumnHeader columnHeader3;
		private System.Windows.Forms.ColumnHeader columnHeader4;
		private System.Windows.Forms.ColumnHeader columnHeader5;
		private System.Windows.Forms.ColumnHeader columnHeader6;
		private System.Windows.Forms.ColumnHeader columnHeader7;
		private System.Windows.Forms.Label label78;
		private System.Windows.Forms.Button DownSegOrderBtn;
		private System.Windows.Forms.Button UpSegOrderBtn;
		private System.Windows.Forms.Button DeleteSegOrderBtn;
		private System.Windows.Forms.Button AddSegOrderBtn;
		private System.Windows.Forms.ComboBox OrderSegNameEd;
		private System.Windows.Forms.Label label79;
		private System.Windows.Forms.ImageList SegmentsImgList;
		private System.Windows.Forms.Label label80;
		private System.Windows.Forms.ComboBox RefPtCircCircBaseCircleEd;
		private System.Windows.Forms.Label label81;
		private System.Windows.Forms.ComboBox RefPtAngleDistBaseCircleEd;
		private System.Windows.Forms.Label label82;
		private System.Windows.Forms.ComboBox RefPtLineLineBaseLineEd;
		private System.Windows.Forms.Label label83;
		private System.Windows.Forms.ComboBox RefPtLineCircleBaseLineEd;
		private System.Windows.Forms.Label label84;
		private System.Windows.Forms.ComboBox RefPtDistOnLineBaseLineEd;
		private System.Windows.Forms.TabPage GeneralPage;
		private System.Windows.Forms.TabPage ExpressionsPage;
		private System.Windows.Forms.Panel DrawPan;
		private System.Windows.Forms.MenuStrip MainMenu;
		private System.Windows.Forms.ToolStripContainer toolStripContainer1;
		private System.Windows.Forms.ToolStripMenuItem LoadMenuItem;
		private System.Windows.Forms.ToolStripMenuItem SaveMenuItem;
		private System.Windows.Forms.ToolStripMenuItem SaveAsMenuItem;
		private System.Windows.Forms.ListView VarsView;
		private System.Windows.Forms.ColumnHeader columnHeader8;
		private System.Windows.Forms.ColumnHeader columnHeader9;
		private System.Windows.Forms.Button AddCircleBtn;
		private System.Windows.Forms.Button AddLineBtn;
		private System.Windows.Forms.Button DownObjectBtn;
		private System.Windows.Forms.Button UpObjectBtn;
		private System.Windows.Forms.Button DeleteObjectBtn;
		private System.Windows.Forms.Button AddRefPtBtn;
		private System.Windows.Forms.Label label85;
		private System.Windows.Forms.ToolStripMenuItem NewMenuItem;
		private System.Windows.Forms.OpenFileDialog OpenMacroDlg;
		private System.Windows.Forms.SaveFileDialog SaveMacroDlg;
		private System.Windows.Forms.Button LoadPreviewImgBtn;
		private System.Windows.Forms.TextBox DescriptionEd;
		private System.Windows.Forms.Label label87;
		private System.Windows.Forms.TextBox MacroNameEd;
		private System.Windows.Forms.Label label86;
		private System.Windows.Forms.OpenFileDialog OpenImgDlg;
		private System.Windows.Forms.Panel PreviewPan;
		private System.Windows.Forms.Button ClearPreviewImgBtn;
		private System.Windows.Forms.Button DownExprBtn;
		private System.Windows.Forms.Button UpExprBtn;
		private System.Windows.Forms.Button DeleteExprBtn;
		private System.Windows.Forms.Button AddExprBtn;
		private System.Windows.Forms.Label label89;
		private System.Windows.Forms.TextBox ExpressionEd;
		private System.Windows.Forms.Label label88;
		private System.Windows.Forms.TextBox ExprNameEd;
		private System.Windows.Forms.ImageList ButtonsImgList;
		private System.Windows.Forms.CheckBox PlayBurnChBox;
		private System.Windows.Forms.CheckBox ShowCompBtn2;
		private System.Windows.Forms.CheckBox ShowCompBtn1;
		private System.Windows.Forms.ToolTip DrawPanToolTip;
		private System.Windows.Forms.ContextMenuStrip DrawPanPopupMenu;
		private System.Windows.Forms.ToolStripMenuItem selectToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
		private System.Windows.Forms.ToolStripMenuItem copyPasteToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem jednaToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem dvaToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem aToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem bToolStripMenuItem;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.TextBox RefPtCoordYEd;
		private System.Windows.Forms.TextBox RefPtCoordXEd;
		private System.Windows.Forms.TextBox RefPtBasePtYEd;
		private System.Windows.Forms.TextBox RefPtBasePtXEd;
		private System.Windows.Forms.TextBox RefPtLinePtDistEd;
		private System.Windows.Forms.TextBox RefPtOfsYEd;
		private System.Windows.Forms.TextBox RefPtOfsXEd;
		private System.Windows.Forms.TextBox RefPtDistOfsEd;
		private System.Windows.Forms.TextBox RefPtAngleOfsEd;
		private System.Windows.Forms.TextBox RefPtCircleAngleEd;
		private System.Windows.Forms.TextBox LineLineAngleEd;
		private System.Windows.Forms.TextBox LinePt1YEd;
		private System.Windows.Forms.TextBox LinePt1XEd;
		private System.Windows.Forms.TextBox LineBasePtYEd;
		private System.Windows.Forms.TextBox LineBasePtXEd;
		private System.Windows.Forms.TextBox LineSlopeEd;
		private System.Windows.Forms.TextBox LinePt2YEd;
		private System.Windows.Forms.TextBox LinePt2XEd;
		private System.Windows.Forms.TextBox Circle2CircsIntRadiusEd;
		private System.Windows.Forms.TextBox CircleCenterYEd;
		private System.Windows.Forms.TextBox CircleCenterXEd;
		private System.Windows.Forms.TextBox CircleRadiusEd;
		private System.Windows.Forms.TextBox Circle2LinesRadiusEd;
		private System.Windows.Forms.ToolStripMenuItem CloneObjectItem;
		private System.Windows.Forms.RadioButton LineByDistFromLineRBtn;
		private System.Windows.Forms.RadioButton CircleByPtPtRBtn;
		private System.Windows.Forms.GroupBox LineByLineDistGrp;
		private System.Windows.Forms.TextBox LineParallelLineDistEd;
		private System.Windows.Forms.Label label90;
		private System.Windows.Forms.ComboBox LineParallelLineEd;
		private System.Windows.Forms.Label label91;
		private System.Windows.Forms.Label label92;
		private System.Windows.Forms.GroupBox CircleCirclePointGrp;
		private System.Windows.Forms.Label label93;
		private System.Windows.Forms.ComboBox CircleByCirclePointPointEd;
		private System.Windows.Forms.RadioButton CircleBy2PtsRadiusRBtn;
		private System.Windows.Forms.GroupBox Circle2PointsRadiusGrp;
		private System.Windows.Forms.TextBox Circle2PointsRadiusEd;
		private System.Windows.Forms.Label label94;
		private System.Windows.Forms.ComboBox Circle2PointsPlacementNoEd;
		private System.Windows.Forms.Label label95;
		private System.Windows.Forms.Label label96;
		private System.Windows.Forms.ComboBox Circle2PointsPoint2Ed;
		private System.Windows.Forms.ComboBox Circle2PointsPoint1Ed;
		private System.Windows.Forms.Label label97;
		private System.Windows.Forms.Label label98;
		private bool m_bGUIUpdating;
		private bool m_bSegmentGUIUpdating;
		private bool m_bDragPreview;
		private int m_iDragStartX;
		private int m_iDragStartY;
		private int m_iLastMiddleClick;
		private DragHintWindow	m_DragHintWin;

		/// <summary>
		/// Row styles for valid, valid invisible, invalid and virtual items, copied in the
		/// constructor from designer sample rows 0 to 3 of SegmentsView.
		/// </summary>
		private Font	m_fntValidItem;
		private Font	m_fntValidInvisItem;
		private Font	m_fntInvalidItem;
		private Font	m_fntVirtualItem;
		private Color	m_clrValidItem;
		private Color	m_clrValidInvisItem;
		private Color	m_clrInvalidItem;
		private Color	m_clrVirtualItem;

		private Button HiddenBtn;
		/// <summary>
		/// Every page reads and edits macro elements through this evaluator.
		/// </summary>
		private MacroEvaluator.CEvaluator	m_MacEval;
		/// <summary>
		/// Created last in the constructor because it needs both DrawPan and the evaluator.
		/// </summary>
		private MacroEvaluator.CMacroDrawingContext	m_MDC;

		private MacroEvaluator.EDrawingFlags	m_ShowCompFlag;
		/// <summary>
		/// Starts as null; the form closing handler calls StopPlayBurnThread before the form goes
		/// away.
		/// </summary>
		private Thread							m_PlayBurningThread;
		/// <summary>
		/// Reused buffer that ListElements refills each time an input box is entered or left; the
		/// name combos take their item lists from it.
		/// </summary>
		private List<CBaseElement> m_HitList;
		/// <summary>
		/// The first three popup menu items, captured by position in the constructor.
		/// </summary>
		private ToolStripItem m_MenuItemSelect;
		private ToolStripItem m_MenuItemBar;
		private ToolStripItem m_MenuItemPasteAttrib;
		/// <summary>
		/// The input box that currently has editing focus, or null once it has been left.
		/// </summary>
		private Control m_LastFocusedBox = null;
		/// <summary>
		/// Delegates created once in the constructor, so one instance of each handler is kept for
		/// the popup menu.
		/// </summary>
		private EventHandler m_ElementSelectionHandler;
		private EventHandler m_ElementPasteAttribHandler;
		private EventHandler m_FastSelectionHandler;

		/// <summary>
		/// The order of the steps matters: the culture and the resource manager must exist before
		/// InitializeComponent, and the evaluator must exist before the drawing context.
		/// </summary>
		public MainForm()
		{
			// no GUI updates in progress
			m_bGUIUpdating = false;
			m_bSegmentGUIUpdating = false;

			// dragging perview
			m_bDragPreview = false;

			m_ShowCompFlag = EDrawingFlags.None;

			// no burning thread yet
			m_PlayBurningThread = null;

			// hit list for invisible segments
			m_HitList = new List<CBaseElement>();

			// last middle button click
			m_iLastMiddleClick = Environment.TickCount - 1000;

			// select element handler
			m_ElementSelectionHandler = new EventHandler(DrawPanPopupMenu_SelectElementClicked);

			// paste attribute handler
			m_ElementPasteAttribHandler = new EventHandler(DrawPanPopupMenu_PasteAttribClicked);

			// fast selection handler
			m_FastSelectionHandler = new EventHandler(DrawPanPopupMenu_FastSelectionClicked);

			// user interface language from the configuration file
			switch (ReadCfgLang())
			{
				// The value comes from ReadCfgLang. A value of -1 or anything above 7 matches no
				// case, so the thread keeps its current UI culture. For example, a stored 4
				// selects the neutral culture "de".
				case 0:
					Thread.CurrentThread.CurrentUICulture = new CultureInfo("cs-CZ");
					break;
				case 1:
					// The invariant culture makes resource lookup fall back to the neutral
					// resources.
					Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
					break;
				case 2:
					Thread.CurrentThread.CurrentUICulture = new CultureInfo("pl-PL");
					break;
				case 3:
					Thread.CurrentThread.CurrentUICulture = new CultureInfo("ru-RU");
					break;
				case 4:
					Thread.CurrentThread.CurrentUICulture = new CultureInfo("de");
					break;
				case 5:
					Thread.CurrentThread.CurrentUICulture = new CultureInfo("hu-HU");
					break;
				case 6:
					Thread.CurrentThread.CurrentUICulture = new CultureInfo("hr-HR");
					break;
				case 7:
					Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr");
					break;
			}

			//
			// create the resource manager explicitly
			// we need it for evaluator
			//
			MacroEvaluator.MacEditConst.m_ResMgr = new System.Resources.ResourceManager("MacEdit.MainForm",typeof(MainForm).Assembly);

			// Runs after the culture is set, so localized designer resources load in the chosen
			// language.
			InitializeComponent();

			// create new instance of the evaluator
			m_MacEval = new MacroEvaluator.CEvaluator(ParamsView, VarsView, ObjectsView, SegmentsView, SegOrderView);
			
			// SegmentsView must hold at least four designer rows at this point. Their fonts and
			// colours become the style templates, and the list is then emptied so it can hold real
			// segments.
			m_fntValidItem = SegmentsView.Items[0].Font;
			m_fntValidInvisItem = SegmentsView.Items[1].Font;
			m_fntInvalidItem = SegmentsView.Items[2].Font;
			m_fntVirtualItem = SegmentsView.Items[3].Font;
			
			m_clrValidItem = SegmentsView.Items[0].ForeColor;
			m_clrValidInvisItem = SegmentsView.Items[1].ForeColor;
			m_clrInvalidItem = SegmentsView.Items[2].ForeColor;
			m_clrVirtualItem = SegmentsView.Items[3].ForeColor;

			SegmentsView.Items.Clear();

			// The items are taken by index, so reordering the popup menu in the designer changes
			// what these three fields refer to.
			m_MenuItemSelect = DrawPanPopupMenu.Items[0];
			m_MenuItemBar = DrawPanPopupMenu.Items[1];
			m_MenuItemPasteAttrib = DrawPanPopupMenu.Items[2];
			
			// default directory for macros
			OpenMacroDlg.InitialDirectory = ".";
			// A relative path, so it resolves against the working directory at start-up.
			SaveMacroDlg.InitialDirectory = ".";

			// create new drawing context
			m_MDC = new CMacroDrawingContext(DrawPan, m_MacEval);
		}

		/// <summary>
		/// Returns the language index stored in NEWCFG.CFG next to the executable, or -1 when it
		/// cannot be read. Any exception is swallowed.
		/// </summary>
		private int ReadCfgLang()
		{
			int iLang = -1;
			FileStream ConfigStream = null;
			try
			{
				string sExePath = Path.GetDirectoryName(Application.ExecutablePath);
				// The file is looked up in the executable's directory, not the working directory.
				ConfigStream = File.OpenRead(sExePath+"\\NEWCFG.CFG");
				BinaryReader BReader = new BinaryReader(ConfigStream);

				// Seeks past four 32-bit integers (16 bytes) and reads the fifth. BinaryReader
				// reads it in little-endian order.
				long lSeekPos = 4 * sizeof(Int32);
				BReader.BaseStream.Seek(lSeekPos, System.IO.SeekOrigin.Begin);
				iLang = BReader.ReadInt32();

				BReader.Close();
				ConfigStream.Close();
			}
			catch (Exception)
			{
			}
			finally
			{
				// Covers the path where an exception skipped the Close above. Closing a FileStream
				// a second time has no effect.
				if (ConfigStream != null)
					ConfigStream.Close();
			}

			// Stays -1 when the file is missing, shorter than 20 bytes, or otherwise unreadable.
			return iLang;
		}

		/// <summary>
		/// Tries Param1, Param2 and so on, returning the first name that CheckNameUniquity accepts
		/// with no item excluded. The starting value "Parameter" is always overwritten on the first
		/// pass, and if nothing up to Param9999 is free, Param9999 is returned.
		/// </summary>
		string GenParamName()
		{
			string sNewParam = "Parameter";
			for (int i=1; i<10000; i++)
			{
				sNewParam = String.Format("Param{0}", i);
				if (m_MacEval.CheckNameUniquity(sNewParam, null))
					break;
			}
			return sNewParam;
		}

		/// <summary>
		/// Same probing as GenParamName with the prefix X: X1, X2, and so on up to X9999.
		/// </summary>
		string GenExprName()
		{
			string sNewExpr = "X";
			for (int i=1; i<10000; i++)
			{
				sNewExpr = String.Format("X{0}", i);
				if (m_MacEval.CheckNameUniquity(sNewExpr, null))
					break;
			}
			return sNewExpr;
		}

		/// <summary>
		/// The prefix follows the element type, and any type other than reference point, line or
		/// circle gets "Unknown".
		/// </summary>
		string GenObjectName(EElemType ObjType)
		{
			string sObjType;
			switch(ObjType)
			{
				case EElemType.RefPoint:
					sObjType = "RefPoint";
					break;
				case EElemType.Line:
					sObjType = "Line";
					break;
				case EElemType.Circle:
					sObjType = "Circle";
					break;
				default: 
					sObjType = "Unknown";
					break;
			}

			string sNewOb = "Unknown";
			for (int i=1; i<10000; i++)
			{
				// The {1:00} format pads to two digits, giving Line01 through Line99 and then
				// Line100.
				sNewOb = String.Format("{0}{1:00}", sObjType, i);
				if (m_MacEval.CheckNameUniquity(sNewOb, null))
					break;
			}
			return sNewOb;
		}

		/// <summary>
		/// Numbering starts after the current row count, so with three segments the first candidate
		/// is Segment004, padded to three digits. Each candidate is checked against all names the
		/// evaluator knows.
		/// </summary>
		string GenSegmentName()
		{
			int iNumOfItems = SegmentsView.Items.Count;
			string sNewSegment = "Segment";
			for (int i=iNumOfItems+1; i<10000; i++)
			{
				sNewSegment = String.Format("Segment{0:000}", i);
				if (m_MacEval.CheckNameUniquity(sNewSegment, null))
					break;
			}
			return sNewSegment;
		}

		/// <summary>
		/// Checks candidates only against the texts already in SegOrderView, case-sensitively, and
		/// never asks the evaluator. Example: with the two rows Segment003 and Segment004, the
		/// count is 2, so probing starts at Segment003, finds it and Segment004 taken, and returns
		/// Segment005.
		/// </summary>
		string GenOrderedSegmentName()
		{
			int iNumOfItems = SegOrderView.Items.Count;
			string sNewSegment = "Segment";
			for (int i=iNumOfItems+1; i<10000; i++)
			{
				sNewSegment = String.Format("Segment{0:000}", i);

				bool bFound = false;
				for (int j=0; j<SegOrderView.Items.Count; j++)
				{
					if (sNewSegment == SegOrderView.Items[j].Text)
					{
						bFound = true;
						break;
					}
				}
				if (bFound == false)
					break;
			}
			return sNewSegment;
		}

		/// <summary>
		/// Processes the command line. -e FILE exports the parameter list, -i FILE imports
		/// parameter values, -g FILE writes the burn path, and any other argument is taken as the
		/// macro file. Returns true when the caller is in batch mode or an argument error was
		/// already reported. Example: "m.wrm -i v.txt -g out.cnc" loads m.wrm, imports the values,
		/// recalculates, writes out.cnc, and returns true.
		/// </summary>
		public bool ParseCmdLineArgs()
		{
			bool	bCmdLine = false;

			string	sMacroFile = "";
			string	sParamListExpFile = "";
			string	sParamValImpFile = "";
			string	sBurningPath = "";
			
			// Index 0 is the program path, so scanning starts at 1.
			int		iNumOfArgs = Environment.GetCommandLineArgs().Length;
			for (int i=1; i<iNumOfArgs; i++)
			{
				string sArg = Environment.GetCommandLineArgs()[i];

				if (String.Compare(sArg, "-e") == 0)
				{
					// export parameter list file
					bCmdLine = true;
					// The pre-increment consumes the next argument as the option's value. An
					// option given as the last argument reports an error and returns true.
					if (++i < iNumOfArgs)
						sParamListExpFile = Environment.GetCommandLineArgs()[i];
					else
					{
						MessageBox.Show(MacroEvaluator.MacEditConst.GetString("_CmdLErrParamListMissing"), MacroEvaluator.MacEditConst.GetString("_CmdLErrParsing"), MessageBoxButtons.OK, MessageBoxIcon.Error);
						return true;
					}
				}
				else if (String.Compare(sArg, "-i") == 0)
				{
					// import parameter values from file
					if (++i < iNumOfArgs)
						sParamValImpFile = Environment.GetCommandLineArgs()[i];
					else
					{
						MessageBox.Show(MacroEvaluator.MacEditConst.GetString("_CmdLErrParamValuesMissing"), MacroEvaluator.MacEditConst.GetString("_CmdLErrParsing"), MessageBoxButtons.OK, MessageBoxIcon.Error);
						return true;
					}
				}
				else if (String.Compare(sArg, "-g") == 0)
				{
					// burn the segments to cnc text file
					bCmdLine = true;
					if (++i < iNumOfArgs)
						sBurningPath = Environment.GetCommandLineArgs()[i];
					else
					{
						MessageBox.Show(MacroEvaluator.MacEditConst.GetString("_CmdLErrBurnPathMissing"), MacroEvaluator.MacEditConst.GetString("_CmdLErrParsing"), MessageBoxButtons.OK, MessageBoxIcon.Error);
						return true;
					}
				}
				else
				{
					// macro file
					sMacroFile = sArg;
				}
			}

			// Every option needs a macro file. If several plain arguments are given, the last one
			// is the macro file.
			if (sParamListExpFile.Length > 0 || sParamValImpFile.Length > 0 || sBurningPath.Length > 0)
			{
				if (sMacroFile.Length == 0)
				{
					MessageBox.Show(MacroEvaluator.MacEditConst.GetString("_CmdLErrMacroFileMissing"), MacroEvaluator.MacEditConst.GetString("_CmdLErrParsing"), MessageBoxButtons.OK, MessageBoxIcon.Error);
					return true;
				}
			}

			// The macro is loaded first because export, import and burning all read the evaluator.
			// The General page is refreshed only when the program is not in batch mode.
			if (sMacroFile.Length > 0)
			{
				// open as local file
				m_MacEval.Load(sMacroFile, m_MDC);
				// Stored so that a later Save writes back to the same file.
				m_MacEval.m_sFileName = sMacroFile;
				
				if (bCmdLine == false)
				{
					UpdateGeneralPageGUI();
				}
			}

			if (sParamListExpFile.Length > 0)
			{
				// save parameter list file
				ExportParameterList(sParamListExpFile);
			}

			if (sParamValImpFile.Length > 0)
			{
				// read paramater value from parameter list values file
				ImportParameterValues(sParamValImpFile);
				// The imported values only replace default expressions, so a full recalculation
				// must run before the burn path below is written.
				m_MacEval.RecalculateAll();
			}

			if (sBurningPath.Length > 0)
			{
				// burn the CNC program to file
				SaveBurnPath(sBurningPath);
			}

			// -i alone leaves this false, so importing values does not by itself put the program
			// in batch mode.
			return bCmdLine;
		}

		/// <summary>
		/// Writes a text file with a title line naming the macro and its file, a blank line, a
		/// tab-separated header, then one "name, default expression, unit shortcut" row per
		/// parameter. FileMode.Create overwrites an existing file.
		/// </summary>
		void ExportParameterList(String sFile)
		{
			string					str;
			CParameter				Param;
			FileStream				ParamsStream;

			ParamsStream = new FileStream(sFile, FileMode.Create);
			StreamWriter	writer = new StreamWriter(ParamsStream);
			writer.Write(String.Format("MacEdit parameter list for macro {0} [{1}]\r\n\r\n", m_MacEval.m_sMacroName, m_MacEval.m_sFileName));
			
			// write the parameter values
			writer.Write("Parameter\tDefVal\tUnit\r\n");
			// Rows follow the order of ParamsView; each row's Tag holds its CParameter.
			foreach (ListViewItem Item in ParamsView.Items)
			{
				Param = (CParameter) Item.Tag;

				str = String.Format("{0}\t{1}\t{2}\r\n", Param.m_sName, Param.m_sDefVal.m_sExpr, CParameter.GetUnitShortCut(Param.m_eUnit));
				writer.Write(str);
			}
			// Closing the writer flushes the buffered text before the underlying stream is closed.
			writer.Close();

			ParamsStream.Close();
		}
		
		/// <summary>
		/// Reads "name value" lines and replaces the default expression of each parameter that
		/// matches by name. Parameters the macro does not have are ignored. Nothing is evaluated
		/// here; ParseCmdLineArgs recalculates afterwards.
		/// </summary>
		void ImportParameterValues(String sFile)
		{
			FileStream ParamsStream = new FileStream(sFile, FileMode.Open);
			StreamReader reader = new StreamReader(ParamsStream);

			string sLine = reader.ReadLine();
			while (sLine != null)
			{
				// A null separator array with RemoveEmptyEntries splits on any run of whitespace,
				// so "Width   25" gives the two tokens "Width" and "25".
				string[] values = sLine.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
				// The next line is read before the checks, so the continue below still advances
				// through the file.
				sLine = reader.ReadLine();

				// Only lines with exactly two tokens apply. A header line such as "Parameter
				// DefVal Unit" has three tokens and is skipped.
				if (values.Length != 2)
					continue;

				CParameter MacroParam = m_MacEval.GetParameter(values[0]);
				if (MacroParam != null)
				{
					MacroParam.m_sDefVal = new CExpression(values[1]);
				}
			}
			reader.Close();

			ParamsStream.Close();
		}
	}
}
