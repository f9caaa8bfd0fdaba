namespace ControlGradeDesign
{
    using CommonLib.HelperCode;
    using CommonWindows;
    using CommonWindows.HelperCode;
    using System.Windows;

    /// <summary>
    /// Interaction logic for ctrlGradeDesign.xaml
    /// </summary>
    public partial class ctrlGradeDesign : NotifyableUserControl, ICacheable, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        #region Methods

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
            case 1:
            this.gradeDesignCtrl = ((ControlGradeDesign.ctrlGradeDesign)(target));
            return;
            case 2:
            ((System.Windows.Input.CommandBinding)(target)).CanExecute += new System.Windows.Input.CanExecuteRoutedEventHandler(this.manageAutoBackupsCommandCanExecute);
            ((System.Windows.Input.CommandBinding)(target)).Executed += new System.Windows.Input.ExecutedRoutedEventHandler(this.manageAutoBackupsCommandHandler);
            return;
            case 3:
            this.busyIndicator = ((Xceed.Wpf.Toolkit.BusyIndicator)(target));
            return;
            case 4:
            this.RootGrid = ((System.Windows.Controls.Grid)(target));
            return;
            case 5:
            this.canvasOverlay = ((System.Windows.Controls.Canvas)(target));
            return;
            case 6:
            this.MainMenu = ((System.Windows.Controls.Menu)(target));
            return;
            case 7:
            this.menuItemFile = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 8:
            this.menuItemNewProject = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 9:
            this.menuItemOpen = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 10:
            this.menuItemImportLayersFromProject = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 11:
            this.menuItemImportData = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 12:
            this.menuPrint = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 13:
            this.checkboxOptIntoEarlyAccess = ((System.Windows.Controls.CheckBox)(target));
            this.checkboxOptIntoEarlyAccess.Click += new System.Windows.RoutedEventHandler(this.checkboxOptIntoEarlyAccess_Checked);
            return;
            case 14:
            this.ctrlRecentFileList = ((RecentFileList)(target));
            return;
            case 15:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.menuItemExit_Click);
            return;
            case 16:
            this.menuItemTopBarEdit = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 17:
            this.menuItemEditUnits = ((System.Windows.Controls.MenuItem)(target));
            this.menuItemEditUnits.Click += new System.Windows.RoutedEventHandler(this.menuItemEditUnits_Click);
            return;
            case 18:
            this.menuItemEditColors = ((System.Windows.Controls.MenuItem)(target));
            this.menuItemEditColors.Click += new System.Windows.RoutedEventHandler(this.menuItemEditColors_Click);
            return;
            case 19:
            this.menuItemEditCredentials = ((System.Windows.Controls.MenuItem)(target));
            this.menuItemEditCredentials.Click += new System.Windows.RoutedEventHandler(this.menuItemEditCredentials_Click);
            return;
            case 20:
            this.menuItemShowActionLog = ((System.Windows.Controls.MenuItem)(target));
            this.menuItemShowActionLog.Click += new System.Windows.RoutedEventHandler(this.menuItemShowActionLog_Click);
            return;
            case 21:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.menuItemChangeZone_Click);
            return;
            case 22:
            this.MenuItemLayers = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 23:
            this.MenuItemGuides = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 24:
            this.MenuItemGuidesLayer = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 25:
            this.MenuItemGuidesLayerEdit = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 26:
            this.checkBoxSimplify = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 27:
            this.MenuGuideImport = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 28:
            this.MenuImportCsv = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 29:
            this.MenuItemGuidesSelect = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 30:
            this.MenuItemGuidesSelectAll = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 31:
            this.menuItemTools = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 32:
            this.menuLayerDeleter = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 33:
            this.menuItemHelp = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 34:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.menuReport_Click);
            return;
            case 35:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.menuItemFacebookMirolix_Click);
            return;
            case 36:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.menuItemTwitterMirolix_Click);
            return;
            case 37:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.menuItemHelpTwitterTorvoRix_Click);
            return;
            case 38:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.menuItemChangeLog_Click);
            return;
            case 39:
            this.menuItemVersionManager = ((System.Windows.Controls.MenuItem)(target));
            this.menuItemVersionManager.Click += new System.Windows.RoutedEventHandler(this.menuItemVersionManager_Click);
            return;
            case 40:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.menuItemFixFileAssociations_Click);
            return;
            case 41:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.menuItemShowDotNetStatus_Click);
            return;
            case 42:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.menuItemHelpAbout_Click);
            return;
            case 43:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.menuItemHelpRemoteSupport_Click);
            return;
            case 44:
            this.mappertoolbar = ((MapperToolbar.controlToolBar)(target));
            this.mappertoolbar.ToolClickedEvent += new MapperToolbar.controlToolBar.OnToolClickedHandler(this.mappertoolbar_ToolClickedEvent);
            return;
            case 45:
            this.RegionSelectButtons = ((ControlRegionSelection.ctrlRegionSelectButtons)(target));
            return;
            case 46:
            this.buttonExportControlFile = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonExportControlFile.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonExportControlFile.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 47:
            this.buttonSurfaceProfile = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonSurfaceProfile.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonSurfaceProfile.Click += new System.Windows.RoutedEventHandler(this.activeMinimizedToolWindow);
            this.buttonSurfaceProfile.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 48:
            this.buttonImport = ((System.Windows.Controls.Button)(target));
            return;
            case 49:
            this.buttonWettingFront = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonWettingFront.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonWettingFront.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 50:
            this.toolbarSurfaceDesignTools = ((System.Windows.Controls.ToolBar)(target));
            return;
            case 51:
            this.buttonCreatePlaneOfBestFit = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonCreatePlaneOfBestFit.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonCreatePlaneOfBestFit.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 52:
            this.buttonTransformSurface = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonTransformSurface.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonTransformSurface.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 53:
            this.buttonWarpSurface = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonWarpSurface.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonWarpSurface.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 54:
            this.buttonCreateCombinationSurface = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonCreateCombinationSurface.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonCreateCombinationSurface.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 55:
            this.buttonExpandSurface = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonExpandSurface.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonExpandSurface.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 56:
            this.buttonShiftSurface = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonShiftSurface.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonShiftSurface.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 57:
            this.buttonResampleSurface = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonResampleSurface.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonResampleSurface.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 58:
            this.buttonRegionBlending = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonRegionBlending.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonRegionBlending.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 59:
            this.buttonCreateDifferenceSurface = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonCreateDifferenceSurface.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonCreateDifferenceSurface.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 60:
            this.buttonDesignSurfaceStats = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonDesignSurfaceStats.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonDesignSurfaceStats.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 61:
            this.buttonAnalyzeHauls = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonAnalyzeHauls.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonAnalyzeHauls.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 62:
            this.toolbarDrainageTools = ((System.Windows.Controls.ToolBar)(target));
            return;
            case 63:
            this.buttonDepressionsFill = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonDepressionsFill.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonDepressionsFill.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 64:
            this.buttonDepressionsBreach = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonDepressionsBreach.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonDepressionsBreach.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 65:
            this.buttonBustGilgais = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonBustGilgais.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonBustGilgais.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 66:
            this.buttonOverlayDam = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonOverlayDam.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonOverlayDam.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 67:
            this.buttonCreateSweepSurface = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonCreateSweepSurface.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonCreateSweepSurface.Click += new System.Windows.RoutedEventHandler(this.activeMinimizedToolWindow);
            this.buttonCreateSweepSurface.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 68:
            this.buttonCreateAutodrains = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonCreateAutodrains.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonCreateAutodrains.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 69:
            this.buttonCreateContourBanks2 = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonCreateContourBanks2.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonCreateContourBanks2.Click += new System.Windows.RoutedEventHandler(this.activeMinimizedToolWindow);
            this.buttonCreateContourBanks2.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 70:
            this.buttonDepressions = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonDepressions.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonDepressions.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 71:
            this.buttonDirectionalDepressions = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonDirectionalDepressions.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonDirectionalDepressions.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 72:
            this.buttonWatersheds = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonWatersheds.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonWatersheds.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 73:
            this.buttonAccumulateFlow = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonAccumulateFlow.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonAccumulateFlow.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 74:
            this.buttonWetnessIndex = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonWetnessIndex.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonWetnessIndex.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 75:
            this.buttonAspect = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonAspect.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonAspect.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 76:
            this.buttonSlope = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonSlope.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonSlope.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 77:
            this.buttonDirectionalSlope = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonDirectionalSlope.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonDirectionalSlope.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 78:
            this.buttonLandscapeChange = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonLandscapeChange.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonLandscapeChange.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 79:
            this.buttonChooseCreateTool = ((System.Windows.Controls.Button)(target));
            return;
            case 80:
            this.stackPanelCreateButtons = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 81:
            this.buttonBoundaryGeometryNew = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonBoundaryGeometryNew.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonBoundaryGeometryNew.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 82:
            this.buttonCreatePointToPoint = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            return;
            case 83:
            this.buttonCreateRectangle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            return;
            case 84:
            this.buttonCreateCircle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            return;
            case 85:
            this.buttonCreateFreehand = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            return;
            case 86:
            this.gridChooseCreateTool = ((System.Windows.Controls.Grid)(target));
            return;
            case 87:
            this.buttonBoundaryGeometryEdit = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonBoundaryGeometryEdit.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonBoundaryGeometryEdit.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 88:
            this.buttonBoundarySlice = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonBoundarySlice.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonBoundarySlice.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 89:
            this.ctrlMultiSplitBoundaryButton = ((ControlGradeDesign.Windows.MultiSplitRegion.ctrlMultiSplitButton)(target));
            return;
            case 90:
            this.buttonShowInGoogleEarth = ((System.Windows.Controls.Button)(target));
            return;
            case 91:
            this.buttonRegionGeometryNew = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonRegionGeometryNew.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonRegionGeometryNew.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 92:
            this.buttonRegionGeometryEdit = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonRegionGeometryEdit.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonRegionGeometryEdit.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 93:
            this.buttonRegionSlice = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonRegionSlice.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonRegionSlice.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 94:
            this.ctrlMultiSplitRegionButton = ((ControlGradeDesign.Windows.MultiSplitRegion.ctrlMultiSplitButton)(target));
            return;
            case 95:
            this.buttonOverlayEdit = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonOverlayEdit.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonOverlayEdit.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 96:
            this.buttonOverlayPointNew = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonOverlayPointNew.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonOverlayPointNew.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 97:
            this.buttonOverlayLineNew = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonOverlayLineNew.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonOverlayLineNew.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 98:
            this.buttonOverlayCircleNew = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonOverlayCircleNew.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonOverlayCircleNew.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 99:
            this.buttonOverlayStripNew = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonOverlayStripNew.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonOverlayStripNew.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 100:
            this.buttonOverlayPolylineNew = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonOverlayPolylineNew.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonOverlayPolylineNew.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 101:
            this.buttonOverlayPolygonNew = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonOverlayPolygonNew.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonOverlayPolygonNew.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 102:
            this.buttonPolygonSlice = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonPolygonSlice.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonPolygonSlice.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 103:
            this.buttonOverlayABLinesNew = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonOverlayABLinesNew.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonOverlayABLinesNew.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 104:
            this.buttonOverlayElevationsGridNew = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonOverlayElevationsGridNew.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonOverlayElevationsGridNew.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 105:
            this.buttonOverlaySlopesGridNew = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonOverlaySlopesGridNew.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonOverlaySlopesGridNew.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 106:
            this.buttonOverlayContoursNew = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonOverlayContoursNew.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonOverlayContoursNew.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 107:
            this.buttonSlopeIndicatorNew = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonSlopeIndicatorNew.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonSlopeIndicatorNew.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 108:
            this.buttonFlowPathsNew = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonFlowPathsNew.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonFlowPathsNew.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 109:
            this.buttonWheelTracksNew = ((CommonWindows.UncheckableRadioButton)(target));
            this.buttonWheelTracksNew.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
            this.buttonWheelTracksNew.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
            return;
            case 110:
            this.gridMapAndLayersPanel = ((System.Windows.Controls.Grid)(target));
            return;
            case 111:
            this.stackPanelEmptyMapMessage = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 112:
            ((System.Windows.Controls.Image)(target)).MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.twitterTorvoRix_MouseDown);
            return;
            case 113:
            ((System.Windows.Controls.TextBlock)(target)).MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.twitterTorvoRix_MouseDown);
            return;
            case 114:
            this.textBlockQuip = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 115:
            this.mapper = ((Mapper.MapControl)(target));
            return;
            case 116:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.mapper_action_nearest_layer_Click);
            return;
            case 117:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.mapper_action_nearest_layer_Click);
            return;
            case 118:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.mapper_action_nearest_layer_Click);
            return;
            case 119:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.mapper_action_nearest_layer_Click);
            return;
            case 120:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.mapper_action_nearest_layer_Click);
            return;
            case 121:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.mapper_action_nearest_layer_Click);
            return;
            case 122:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.mapper_action_nearest_layer_Click);
            return;
            case 123:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.mapper_action_nearest_layer_Click);
            return;
            case 124:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.mapper_action_nearest_layer_Click);
            return;
            case 125:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.mapper_action_nearest_layer_Click);
            return;
            case 126:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.mapper_action_nearest_layer_Click);
            return;
            case 127:
            this.stackPanelMapperCursor = ((System.Windows.Controls.StackPanel)(target));
            this.stackPanelMapperCursor.MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.stackPanelMapperCursor_MouseDown);
            this.stackPanelMapperCursor.MouseEnter += new System.Windows.Input.MouseEventHandler(this.stackPanelMapperCursor_MouseEnter);
            this.stackPanelMapperCursor.MouseLeave += new System.Windows.Input.MouseEventHandler(this.stackPanelMapperCursor_MouseLeave);
            this.stackPanelMapperCursor.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.stackPanelMapperCursor_MouseLeftButtonDown);
            this.stackPanelMapperCursor.MouseMove += new System.Windows.Input.MouseEventHandler(this.stackPanelMapperCursor_MouseMove);
            this.stackPanelMapperCursor.MouseUp += new System.Windows.Input.MouseButtonEventHandler(this.stackPanelMapperCursor_MouseUp);
            this.stackPanelMapperCursor.MouseWheel += new System.Windows.Input.MouseWheelEventHandler(this.stackPanelMapperCursor_MouseWheel);
            return;
            case 128:
            this.stackPanelMapperContextMenu = ((System.Windows.Controls.ContextMenu)(target));
            return;
            case 129:
            this.menuItemShowUtm = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 130:
            this.menuItemShowLl = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 131:
            this.menuItemShowAllCursorValues = ((System.Windows.Controls.MenuItem)(target));
            return;
            case 133:
            this.layersTabControl = ((ControlLayerManagement.LayersTabControl)(target));
            return;
            case 134:
            this.progressbarStatusBar = ((System.Windows.Controls.ProgressBar)(target));
            return;
            default:
            this._contentLoaded = true;
            break;
            }
        }
        #endregion
    }
}
