/*
 * Extends the AutoCAD layer manager with layer standards features backed by the native
 * AecLayerManagerUI.arx module. Initialize loads that module and registers managed callbacks with
 * it, so native code can read the current and root filters, add layers and filters, and ask for
 * refreshes. Those callbacks reach the UI through the static s_MainForm_, which stays null until
 * the layer manager form raises LoadForm. MainForm_LoadForm then adds toolbar buttons and context
 * menu items, most of which open native dialogs. It also fills a layer-name-to-description cache
 * that answers the form's LayerDescriptionMissing requests, and strings returned by native code
 * arrive as BSTRs that are read and then freed here.
 */
using System;
using System.Resources;
using System.Collections.Specialized;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.LayerManager;
using MenuItem = Autodesk.AutoCAD.LayerManager.MenuItem;
using ToolBarButton = Autodesk.AutoCAD.LayerManager.ToolBarButton;

namespace Autodesk.Aec
{

    /// <summary>
    /// Implements IExtensionApplication, so the host calls Initialize when the assembly loads and
    /// Terminate when it unloads.
    /// </summary>
    public class AecLayerManagerEx : Autodesk.AutoCAD.Runtime.IExtensionApplication
    {
        /// <summary>
        /// Created on the first GetObject call and then shared by every instance.
        /// </summary>
        private static ResourceManager rm_ = null;
        private Bitmap imageStrip = null;
        /// <summary>
        /// Number of images already in the tree toolbar's image list before the resource strip is
        /// appended. Each added button's ImageIndex is this base plus its offset into the strip.
        /// </summary>
        private int toolbarImageStripLength = 0;

        private MainForm mainForm_ = null;
        /// <summary>
        /// Static copy of the loaded form for the static native callbacks. It is null until
        /// LoadForm fires, which is why each callback tests it before touching the UI.
        /// </summary>
        private static MainForm s_MainForm_ = null;
        /// <summary>
        /// Maps layer name to description. clearAndLoadLayerDescriptionsCollection and
        /// missingLayerDescriptions fill it, and createLayerStandardList_Click drops a layer's
        /// entry when that layer's standard changes.
        /// </summary>
        private static NameValueCollection layerDescriptionsCollection_ = null;

        //dlls exports
        [DllImport("AecLayerManagerUI.arx", CharSet=CharSet.Auto, SetLastError=false, CallingConvention=CallingConvention.Winapi)]
        private static extern void SetReloadLayerListCallback( ReloadLayerListDelegate callback );
        [DllImport("AecLayerManagerUI.arx", CharSet=CharSet.Auto, SetLastError=false, CallingConvention=CallingConvention.Winapi)]
        private static extern void SetReloadFiltersCallback( ReloadFiltersDelegate callback );
        [DllImport("AecLayerManagerUI.arx", CharSet=CharSet.Auto, SetLastError=false, CallingConvention=CallingConvention.Winapi)]
        private static extern void SetNewLayerCallback( SetNewLayerDelegate callback );
        [DllImport("AecLayerManagerUI.arx", CharSet=CharSet.Auto, SetLastError=false, CallingConvention=CallingConvention.Winapi)]
        private static extern void SetFilterCallback( SetFilterDelegate callback );
        [DllImport("AecLayerManagerUI.arx", CharSet=CharSet.Auto, SetLastError=false, CallingConvention=CallingConvention.Winapi)]
        private static extern void SetCurrentFilterCallback( GetCurrentFilterDelegate callback );
        [DllImport("AecLayerManagerUI.arx", CharSet=CharSet.Auto, SetLastError=false, CallingConvention=CallingConvention.Winapi)]
        private static extern void SetRootFilterCallback( GetRootFilterDelegate callback );
        [DllImport("AecLayerManagerUI.arx", CharSet=CharSet.Auto, SetLastError=false, CallingConvention=CallingConvention.Winapi)]
        private static extern IntPtr SetEditorCallback( ShowEditor callback );
        [DllImport("AecLayerManagerUI.arx", CharSet=CharSet.Auto, SetLastError=false, CallingConvention=CallingConvention.Winapi)]
        private static extern IntPtr newStdLayerFilterProperties();
        [DllImport("AecLayerManagerUI.arx", CharSet=CharSet.Auto, SetLastError=false, CallingConvention=CallingConvention.Winapi)]
        private static extern IntPtr createNestedChildren( IntPtr sf );
        [DllImport("AecLayerManagerUI.arx", CharSet=CharSet.Auto, SetLastError=false, CallingConvention=CallingConvention.Winapi)]
        private static extern IntPtr stdLayerFilterProperties( IntPtr sf );
        [DllImport("AecLayerManagerUI.arx", CharSet=CharSet.Auto, SetLastError=false, CallingConvention=CallingConvention.Winapi)]
        private static extern void standardLayerSelectDlg();
        [DllImport("AecLayerManagerUI.arx", CharSet=CharSet.Auto, SetLastError=false, CallingConvention=CallingConvention.Winapi)]
        private static extern void layerKeyOverridesDlg();
        [DllImport("AecLayerManagerUI.arx", CharSet=CharSet.Auto, SetLastError=false, CallingConvention=CallingConvention.Winapi)]
        private static extern void layerCreateDlg();
        [DllImport("AecLayerManagerUI.arx", CharSet=CharSet.Auto, SetLastError=false, CallingConvention=CallingConvention.Winapi)]
        private static extern void layerKeyStyleDlg();
        [DllImport("AecLayerManagerUI.arx", CharSet=CharSet.Auto, SetLastError=false, CallingConvention=CallingConvention.Winapi)]
        private static extern void saveFilterTreeDlg();
        [DllImport("AecLayerManagerUI.arx", CharSet=CharSet.Auto, SetLastError=false, CallingConvention=CallingConvention.Winapi)]
        private static extern void loadFilterTreeDlg();
        [DllImport("AecLayerManagerUI.arx", CharSet=CharSet.Auto, SetLastError=false, CallingConvention=CallingConvention.Winapi)]
        private static extern IntPtr getLayerDecription( IntPtr sender );
        [DllImport("AecLayerManagerUI.arx", CharSet=CharSet.Auto, SetLastError=false, CallingConvention=CallingConvention.Winapi)]
        private static extern int getNumberOfLayerStandards();
        [DllImport("AecLayerManagerUI.arx", CharSet=CharSet.Auto, SetLastError=false, CallingConvention=CallingConvention.Winapi)]
        private static extern IntPtr getLayerStandardName( int index );
        [DllImport("AecLayerManagerUI.arx", CharSet=CharSet.Auto, SetLastError=false, CallingConvention=CallingConvention.Winapi)]
        private static extern void setLayerStandardName( IntPtr selectedLayer, IntPtr selectedStandardName );
        [DllImport("AecLayerManagerUI.arx", CharSet=CharSet.Auto, SetLastError=false, CallingConvention=CallingConvention.Winapi)]
        private static extern IntPtr getStandardNameOfLayer( IntPtr selectedLayer );
        [DllImport("AecLayerManagerUI.arx", CharSet=CharSet.Auto, SetLastError=false, CallingConvention=CallingConvention.Winapi)]
        private static extern int isLayerNameStandard( IntPtr selectedLayer, IntPtr selectedStandardName );

        #region DLL Imports Delegates

        /// <summary>
        /// These are the signatures that native code calls back through. Pointers it passes in are
        /// native objects, which are wrapped with RXObject.Create before use.
        /// </summary>
        private delegate void ReloadFiltersDelegate();
        private delegate void ReloadLayerListDelegate();
        private delegate void SetFilterDelegate( IntPtr newFilter );
        private delegate void SetNewLayerDelegate( IntPtr newLayer );
        private delegate IntPtr GetCurrentFilterDelegate();
        private delegate IntPtr GetRootFilterDelegate();
        /// <summary>
        /// The int result is 1 when the native properties call returned zero, and 0 otherwise.
        /// </summary>
        private delegate int ShowEditor( IntPtr filter );
        
        #endregion // DLL Imports Delegates
        /// <summary>
        /// Each registered delegate is kept in a field so the garbage collector cannot reclaim it
        /// while native code still holds its function pointer.
        /// </summary>
        private ShowEditor editor_;
        private GetCurrentFilterDelegate currentFilter_;
        private GetRootFilterDelegate rootFilter_;
        private SetFilterDelegate filter_;
        private SetNewLayerDelegate newLayer_;

        private ReloadFiltersDelegate reloadFilters_;
        private ReloadLayerListDelegate reloadLayerList_;

        /// <summary>
        /// Looks up a named object in this class's embedded resources, creating the shared
        /// ResourceManager on the first call.
        /// </summary>
        public static object GetObject( string name )
        {
            if( rm_ == null )
                rm_ = new System.Resources.ResourceManager( typeof( AecLayerManagerEx ) );

            return rm_.GetObject( name );
        }

        /// <summary>
        /// The native module is loaded before any of its exports is called below. All toolbar and
        /// menu changes are left to MainForm_LoadForm, which receives the form as the event's
        /// sender.
        /// </summary>
        public void Initialize()
        {
            // Load native C++ module
            Autodesk.AutoCAD.Runtime.SystemObjects.DynamicLinker.LoadModule( "AecLayerManagerUI.arx", false, true );
            Autodesk.AutoCAD.LayerManager.MainForm.LoadForm +=
                new System.EventHandler( MainForm_LoadForm );
            //FILTER EDITING
            editor_= new ShowEditor( ShowStandardProperties );
            // Each callback follows the same pattern, here and below: store the delegate in its
            // field, then register it, so it outlives this method.
            SetEditorCallback( editor_ );
            currentFilter_ = new GetCurrentFilterDelegate( GetCurrentFilter );
            SetCurrentFilterCallback( currentFilter_ );
            rootFilter_ = new GetRootFilterDelegate( GetRootFilter );
            SetRootFilterCallback( rootFilter_ );
            filter_ = new SetFilterDelegate( setFilter );
            SetFilterCallback( filter_ );
            newLayer_ = new SetNewLayerDelegate( setLayer );
            SetNewLayerCallback( newLayer_ );
            reloadFilters_ = new ReloadFiltersDelegate( reloadFilters );
            SetReloadFiltersCallback( reloadFilters_ );
            reloadLayerList_ = new ReloadLayerListDelegate( reloadLayerList );
            SetReloadLayerListCallback( reloadLayerList_ );
        }

        /// <summary>
        /// Only the editor callback is cleared here; the other six registrations are left as they
        /// were set.
        /// </summary>
        public void Terminate()
        {
            SetEditorCallback( null );
        }

        #region Static callback methods

        /// <summary>
        /// Native code calls this to edit a filter. If stdLayerFilterProperties returns zero, the
        /// method returns 1 and leaves the UI alone. Otherwise, when the form is loaded, the filter
        /// is wrapped, its nested children are generated and its tree node is refreshed, and 0 is
        /// returned. With no form loaded it still returns 0, without any refresh.
        /// </summary>
        private static int ShowStandardProperties( IntPtr filter )
        {
            IntPtr result = stdLayerFilterProperties( filter );
            
            if( result == IntPtr.Zero )
                return 1;
            
            if( s_MainForm_ != null )
            {
                LayerFilter nativeFilter =
                    ( LayerFilter ) RXObject.Create( filter, true );

                // If the user changed this to a standard filter,
                // the nested children have to be generated here.

                nativeFilter.GenerateNested();

                // The refresh comes after GenerateNested so the node shows the generated children.
                s_MainForm_.LayerManagerControl.RefreshFilterNode(
                    nativeFilter );
            }

            return 0;
        }

        /// <summary>
        /// Asks the loaded form to reload its filters, and the cast settles which ReloadFilters
        /// overload receives the null. Before LoadForm the request is dropped.
        /// </summary>
        private static void reloadFilters()
        {
            if( s_MainForm_ != null )
            {
                s_MainForm_.LayerManagerControl.LayerViewManager.ReloadFilters( 
                    ( LayerFilter )null );
            }
        }

        /// <summary>
        /// Refreshes the loaded form's layer list; before LoadForm this does nothing.
        /// </summary>
        private static void reloadLayerList()
        {
            if( s_MainForm_ != null )
            {
                s_MainForm_.LayerManagerControl.RefreshLayerList();
            }
        }

        /// <summary>
        /// Native code passes a newly created layer here. A zero pointer, or a form that has not
        /// loaded, is ignored; otherwise the wrapped record is added to the layer view.
        /// </summary>
        private static void setLayer( IntPtr newLayer )
        {
            if( newLayer == IntPtr.Zero )
                return;

            if( s_MainForm_ != null )
            {
                LayerTableRecord layer =
                    ( LayerTableRecord ) RXObject.Create( newLayer, true );

                s_MainForm_.LayerManagerControl.LayerViewManager.AddLayer( layer );
            }
        }

        /// <summary>
        /// Native code passes a new filter here. A zero pointer, or a form that has not loaded, is
        /// ignored; otherwise the wrapped filter is added to the view.
        /// </summary>
        private static void setFilter( IntPtr filter )
        {
            if( filter == IntPtr.Zero )
                return;

            if( s_MainForm_ != null )
            {
                LayerFilter newFilter =
                    ( LayerFilter ) RXObject.Create( filter, true );

                s_MainForm_.LayerManagerControl.LayerViewManager.AddFilter( newFilter );
            }
        }

        /// <summary>
        /// Hands native code the unmanaged pointer of the view's current filter, or zero before the
        /// form loads.
        /// </summary>
        private static IntPtr GetCurrentFilter()
        {
            if( s_MainForm_ != null )
                return s_MainForm_.LayerManagerControl.LayerViewManager.CurrentFilter.UnmanagedObject;

            return IntPtr.Zero;
        }

        /// <summary>
        /// Hands native code the unmanaged pointer of the view's root filter, or zero before the
        /// form loads.
        /// </summary>
        private static IntPtr GetRootFilter()
        {
            if( s_MainForm_ != null )
                return s_MainForm_.LayerManagerControl.LayerViewManager.RootFilter.UnmanagedObject;

            return IntPtr.Zero;
        }

        #endregion // Static Callback Methods

        /// <summary>
        /// Runs once the layer manager form exists. In order, it keeps the form, hooks the
        /// description request and appends the resource image strip. Next it inserts five hidden
        /// tree menu items with matching toolbar buttons, then two separators, then the standard
        /// filter item and button, then the standard layer item and button, and then the
        /// change-standard submenu. Last, it fills the description cache.
        /// </summary>
        private void MainForm_LoadForm(object sender, System.EventArgs e)
        {
            mainForm_ = ( MainForm )sender;
            s_MainForm_ = mainForm_;

            // n is the next tree toolbar position and m the next tree context menu position, and
            // each advances once per insertion. The five standards items take menu positions 5 to
            // 9 and toolbar positions 0 to 4, and the separators take toolbar positions 5 and 6,
            // leaving m at 10 and n at 7.
            int n = 0;          //toolbar buttons index
            int m = 5;          //context menu index

            // A layer whose description is not cached is served here on demand, which also fills
            // the cache.
            s_MainForm_.LayerManagerControl.LayerViewManager.LayerDescriptionMissing +=
                new LayerDescriptionMissingHandler( missingLayerDescriptions );

            //load standards form images
            imageStrip = ( Bitmap ) GetObject( "lm_mainbar.Image" );
            // The count is read before AddStrip so that it is the index of the strip's first
            // image. With 10 images already present, the buttons get 10 (standards), 11 (key
            // styles), 12 (overrides), 14 (load), 15 (save), 16 (standard filter) and 17 (standard
            // layer); offset 3 is not used.
            toolbarImageStripLength = s_MainForm_.LayerManagerControl.TreeToolBar.ImageList.Images.Count;
            // AddStrip splits the bitmap into separate images of the image list's image size.
            s_MainForm_.LayerManagerControl.TreeToolBar.ImageList.Images.AddStrip( imageStrip );

            //STANDARDS FILTERS

            //dwg standards dialogbox
            MenuItem menu_item_st = new MenuItem();
            menu_item_st.Click +=
                new System.EventHandler( this.layerStandards_Click );
            // The menu item is hidden in the context menu, and the toolbar button below holds it
            // in its Tag.
            menu_item_st.Visible = false;
            menu_item_st.Text = LayerManagerStrings.GetString( "strLayerStandardsMenu" );
            s_MainForm_.LayerManagerControl.TreeContextMenu.MenuItems.Add( m++, menu_item_st );
            ToolBarButton tb_button = new ToolBarButton();
            tb_button.ImageIndex = toolbarImageStripLength;
            tb_button.ToolTipText = LayerManagerStrings.GetString( "strLayerStandards" );
            tb_button.Tag = menu_item_st;
            tb_button.Update += new UpdateUIHandler( this.layerStandards_Update );
            s_MainForm_.LayerManagerControl.TreeToolBar.Buttons.Insert( n++, tb_button );
            // Each button or separator inserted into the tree toolbar widens it by 20, so the
            // eight insertions add 160 in total.
            s_MainForm_.LayerManagerControl.TreeToolBar.Width = s_MainForm_.LayerManagerControl.TreeToolBar.Width + 20;
           
            //styles dialogbox
            MenuItem menu_item_ks = new MenuItem();
            menu_item_ks.Click +=
                new System.EventHandler( this.layerKeyStyles_Click );
            menu_item_ks.Visible = false;
            menu_item_ks.Text = LayerManagerStrings.GetString( "strLayerKeyStylesMenu" );
            s_MainForm_.LayerManagerControl.TreeContextMenu.MenuItems.Add( m++, menu_item_ks );
            ToolBarButton tb_button_ks = new ToolBarButton();
            tb_button_ks.ImageIndex = toolbarImageStripLength +1;
            tb_button_ks.ToolTipText = LayerManagerStrings.GetString( "strLayerKeyStyles" );
            tb_button_ks.Update += new UpdateUIHandler( this.layerKeyStyles_Update );
            tb_button_ks.Tag = menu_item_ks;
            s_MainForm_.LayerManagerControl.TreeToolBar.Buttons.Insert( n++, tb_button_ks );
            s_MainForm_.LayerManagerControl.TreeToolBar.Width = s_MainForm_.LayerManagerControl.TreeToolBar.Width + 20;

            //overrides dialogbox
            MenuItem menu_item_ko = new MenuItem();
            menu_item_ko.Click +=
                new System.EventHandler( this.layerKeyOverrides_Click );
            menu_item_ko.Visible = false;
            menu_item_ko.Text = LayerManagerStrings.GetString( "strLayerKeyOverridesMenu" );
            s_MainForm_.LayerManagerControl.TreeContextMenu.MenuItems.Add( m++, menu_item_ko );
            ToolBarButton tb_button_ko = new ToolBarButton();
            tb_button_ko.ImageIndex = toolbarImageStripLength +2;
            tb_button_ko.ToolTipText = LayerManagerStrings.GetString( "strLayerKeyOverrides" );
            tb_button_ko.Update += new UpdateUIHandler( this.layerKeyOverrides_Update );
            tb_button_ko.Tag = menu_item_ko;
            s_MainForm_.LayerManagerControl.TreeToolBar.Buttons.Insert( n++, tb_button_ko );
            s_MainForm_.LayerManagerControl.TreeToolBar.Width = s_MainForm_.LayerManagerControl.TreeToolBar.Width + 20;

            //load filter action, menu item defined
            MenuItem menu_item_load = new MenuItem();
            menu_item_load.Click +=
                new System.EventHandler( this.loadFilterGroups_Click );
            menu_item_load.Visible = false;
            menu_item_load.Text = LayerManagerStrings.GetString( "strLoadFilterGroupsMenu" );
            s_MainForm_.LayerManagerControl.TreeContextMenu.MenuItems.Add( m++, menu_item_load );
            ToolBarButton tb_button_load = new ToolBarButton();
            // The load button uses offset 4, skipping 3.
            tb_button_load.ImageIndex = toolbarImageStripLength +4;
            tb_button_load.ToolTipText = LayerManagerStrings.GetString( "strLoadFilterGroups" );
            tb_button_load.Update += new UpdateUIHandler( this.loadFilterGroups_Update );
            tb_button_load.Tag = menu_item_load;
            s_MainForm_.LayerManagerControl.TreeToolBar.Buttons.Insert( n++, tb_button_load );
            s_MainForm_.LayerManagerControl.TreeToolBar.Width = s_MainForm_.LayerManagerControl.TreeToolBar.Width + 20;

            //save filter action, menu item defined
            MenuItem menu_item_save = new MenuItem();
            menu_item_save.Click +=
                new System.EventHandler( this.saveFilterGroups_Click );
            menu_item_save.Visible = false;
            menu_item_save.Text = LayerManagerStrings.GetString( "strSaveFilterGroupsMenu" );
            s_MainForm_.LayerManagerControl.TreeContextMenu.MenuItems.Add( m++, menu_item_save );
            ToolBarButton tb_button_save = new ToolBarButton();
            tb_button_save.ImageIndex = toolbarImageStripLength +5;
            tb_button_save.ToolTipText = LayerManagerStrings.GetString( "strSaveFilterGroups" );
            tb_button_save.Update += new UpdateUIHandler( this.saveFilterGroups_Update );
            tb_button_save.Tag = menu_item_save;
            s_MainForm_.LayerManagerControl.TreeToolBar.Buttons.Insert( n++, tb_button_save );
            s_MainForm_.LayerManagerControl.TreeToolBar.Width = s_MainForm_.LayerManagerControl.TreeToolBar.Width + 20;

            //separator
            ToolBarButton tb_button_sep1 = new ToolBarButton();
            // The two separators follow the five standards buttons, at positions 5 and 6.
            tb_button_sep1.Style = ToolBarButtonStyle.Separator;
            s_MainForm_.LayerManagerControl.TreeToolBar.Buttons.Insert( n++, tb_button_sep1 );
            s_MainForm_.LayerManagerControl.TreeToolBar.Width = s_MainForm_.LayerManagerControl.TreeToolBar.Width + 20;
            ToolBarButton tb_button_sep2 = new ToolBarButton();
            tb_button_sep2.Style = ToolBarButtonStyle.Separator;
            s_MainForm_.LayerManagerControl.TreeToolBar.Buttons.Insert( n++, tb_button_sep2 );
            s_MainForm_.LayerManagerControl.TreeToolBar.Width = s_MainForm_.LayerManagerControl.TreeToolBar.Width + 20;
            
            //standard filter
            MenuItem menu_item_stdFlt = new MenuItem();
            menu_item_stdFlt.Click +=
                new System.EventHandler( this.standardFilter_Click );
            menu_item_stdFlt.Update +=
                new UpdateUIHandler( this.standardFilter_Update );
            menu_item_stdFlt.Text = LayerManagerStrings.GetString( "strNewStandardFilterMenu" );
            // Placed at m + 2, which is 12 after the five earlier items, and left visible, unlike
            // those items.
            s_MainForm_.LayerManagerControl.TreeContextMenu.MenuItems.Add( m+2, menu_item_stdFlt );
            ToolBarButton tb_button_stdFlt = new ToolBarButton();
            tb_button_stdFlt.ImageIndex = toolbarImageStripLength + 6;
            tb_button_stdFlt.ToolTipText = LayerManagerStrings.GetString( "strNewStandardFilter" );
            tb_button_stdFlt.Tag = menu_item_stdFlt;
            // Count - 2 puts this button just before the last two buttons in the tree toolbar.
            s_MainForm_.LayerManagerControl.TreeToolBar.Buttons.Insert( s_MainForm_.LayerManagerControl.TreeToolBar.Buttons.Count-2, tb_button_stdFlt );
            s_MainForm_.LayerManagerControl.TreeToolBar.Width = s_MainForm_.LayerManagerControl.TreeToolBar.Width + 20;

            //STANDARDS LAYERS

            //new standard layer
            MenuItem menu_item_stdLayer = new MenuItem();
            menu_item_stdLayer.Click +=
                new System.EventHandler( this.addLayerByStandard_Click );
            menu_item_stdLayer.Text = LayerManagerStrings.GetString( "strNewStandardLayerMenu" );
            // Fixed position 5 in the layer list context menu, with the change-standard submenu
            // following at 6.
            s_MainForm_.LayerManagerControl.ListContextMenu.MenuItems.Add( 5, menu_item_stdLayer );

            ToolBarButton tb_button_stdLayer = new ToolBarButton();
            tb_button_stdLayer.ImageIndex = toolbarImageStripLength+7;
            tb_button_stdLayer.ToolTipText = LayerManagerStrings.GetString( "strNewStandardLayer" );
            tb_button_stdLayer.Tag = menu_item_stdLayer;
            tb_button_stdLayer.Update +=
                new UpdateUIHandler( this.addLayerByStandard_Update );
            // Inserted as the second button of the list toolbar.
            s_MainForm_.LayerManagerControl.ListToolBar.Buttons.Insert( 1, tb_button_stdLayer );
            // The list toolbar grows by 25, and the status bar moves right by 25 and shrinks by
            // 25, so its right edge stays where it was.
            s_MainForm_.LayerManagerControl.ListToolBar.Width = s_MainForm_.LayerManagerControl.ListToolBar.Width + 25;
            s_MainForm_.LayerManagerControl.ListStatusBar.Left = s_MainForm_.LayerManagerControl.ListStatusBar.Left + 25;
            s_MainForm_.LayerManagerControl.ListStatusBar.Width = s_MainForm_.LayerManagerControl.ListStatusBar.Width - 25;

            MenuItem menu_item_cls = new MenuItem();
            menu_item_cls.Text = LayerManagerStrings.GetString( "strChangeLayerStandardMenu" );
            // The standards submenu is built in the Select handler, so it is rebuilt every time
            // this item is selected.
            menu_item_cls.Select +=
                new System.EventHandler( this.createLayerStandardList_Select );
            menu_item_cls.Update +=
                new UpdateUIHandler( this.layerStandardList_Update );

            s_MainForm_.LayerManagerControl.ListContextMenu.MenuItems.Add( 6, menu_item_cls );
            // The placeholder child makes the item a parent from the start, and
            // createLayerStandardList_Select removes it before adding the real entries.
            MenuItem tempItem = new MenuItem();
            tempItem.Text = "TempItem";
            menu_item_cls.MenuItems.Add( tempItem );

            // The cache is created only here, so before LoadForm the description code finds it
            // null.
            layerDescriptionsCollection_ = new NameValueCollection();
            clearAndLoadLayerDescriptionsCollection();
        }

        /// <summary>
        /// Rebuilds the cache from the layers of the form's current database. It only reads them,
        /// inside a transaction that is aborted at the end.
        /// </summary>
        private void clearAndLoadLayerDescriptionsCollection()
        {
            if( layerDescriptionsCollection_ != null )
            {
                Database db = s_MainForm_.LayerManagerControl.LayerViewManager.CurrentDatabase;
                TransactionManager tm = db.TransactionManager;
                Transaction tr = db.TransactionManager.StartTransaction();
                LayerTable layerTable = ( LayerTable )tm.GetObject( db.LayerTableId, OpenMode.ForRead, false );
                
                layerDescriptionsCollection_.Clear();

                foreach( ObjectId id in layerTable )
                {
                    LayerTableRecord ltr = ( LayerTableRecord )tm.GetObject( id, OpenMode.ForRead, false );
                    IntPtr description = getLayerDecription( ltr.UnmanagedObject );

                    // Loading stops at the first layer without a description, and
                    // missingLayerDescriptions later fetches the remaining layers one at a time.
                    if( description == IntPtr.Zero )
                        break;

                    // The BSTR is copied into a managed string before it is freed.
                    layerDescriptionsCollection_.Add( ltr.Name,
                        Marshal.PtrToStringBSTR( description ) );
                    Marshal.FreeBSTR( description );
                }
                tr.Abort();
            }
        }

        /// <summary>
        /// Builds the change-standard submenu for the layer in focus. Each standard becomes an
        /// entry, checked when it is the layer's current standard and enabled only when the layer's
        /// name conforms to it. For example, with three standards, a layer that uses the second and
        /// conforms to the first two gets entries one and two enabled, entry two checked and entry
        /// three disabled.
        /// </summary>
        private void createLayerStandardList_Select( object sender, System.EventArgs e )
        {
            // Clearing first drops the placeholder or the previous list, so entries do not pile up
            // across selections.
            if( ( ( MenuItem )sender ).IsParent )
            {
                while( ( ( MenuItem )sender ).MenuItems.Count > 0 )
                    ( ( MenuItem )sender ).MenuItems.RemoveAt( 0 );
            }

            LayerTableRecord layer = null;
            try
            {
                // An IndexOutOfRangeException, like a null result, means no layer is in focus, and
                // the submenu is left empty.
                layer = mainForm_.LayerManagerControl.GetLayerInFocus();
            }
            catch( IndexOutOfRangeException )
            {
                return;
            }
            if( layer == null )
                return;

            IntPtr currentStandardPtr = getStandardNameOfLayer( layer.UnmanagedObject );

            if( currentStandardPtr == IntPtr.Zero )
                return;

            // The BSTR is copied and then freed.
            string currentStandard = Marshal.PtrToStringBSTR( currentStandardPtr );
            Marshal.FreeBSTR( currentStandardPtr );
            bool hasStandard = false;

            // An empty current name marks the layer as having no standard, and then no entry gets
            // a check mark.
            if( currentStandard.Length != 0 )
                hasStandard = true;

            int standardCount = getNumberOfLayerStandards();

            // With no standards the submenu stays empty.
            if( standardCount == 0 )
                return;

            for( int i = 0; i < standardCount; i++ )
            {
                IntPtr standardNamePtr = getLayerStandardName( i );

                // A zero name pointer ends the loop, and the entries already added stay in place.
                if( standardNamePtr == IntPtr.Zero )
                    return;

                string standardName = Marshal.PtrToStringBSTR( standardNamePtr );
                MenuItem standardItem = new MenuItem();

                if( standardName.Equals( currentStandard ) )
                {
                    if( hasStandard == true )
                        standardItem.Checked = true;
                }

                // The name is turned back into a fresh BSTR for the conformance check and freed
                // right after it.
                IntPtr selectedStandardName =
                    Marshal.StringToBSTR( standardName );
                int result = isLayerNameStandard( layer.UnmanagedObject,
                    selectedStandardName );
                Marshal.FreeBSTR( selectedStandardName );

                if( result != 1 )
                    standardItem.Enabled = false;
                else
                    standardItem.Enabled = true;

                standardItem.Text = standardName;
                standardItem.Click +=
                    new System.EventHandler( this.createLayerStandardList_Click );
                ( ( MenuItem )sender ).MenuItems.Add( standardItem );
                // The name BSTR is freed only after its text has been copied into standardName and
                // used for the item.
                Marshal.FreeBSTR( standardNamePtr );
            }
        }

        /// <summary>
        /// Sets the layer in focus to the standard named by the clicked entry's text. The layer's
        /// cached description is removed first, so the next LayerDescriptionMissing request reads
        /// it again from native code.
        /// </summary>
        private void createLayerStandardList_Click( object sender, System.EventArgs e )
        {
            string updatedStandard = ( ( MenuItem )sender ).Text;

            LayerTableRecord layer = null;
            try
            {
                layer = mainForm_.LayerManagerControl.GetLayerInFocus();
            }
            catch( IndexOutOfRangeException )
            {
                return;
            }
            if( layer == null )
                return;

            if( layerDescriptionsCollection_ != null )
            {
                string key = layer.Name;

                if( key != null )
                    layerDescriptionsCollection_.Remove( key );
            }
            // The BSTR lives only for the duration of the native call.
            IntPtr selectedStandardName = Marshal.StringToBSTR( updatedStandard );
            setLayerStandardName( layer.UnmanagedObject, selectedStandardName );
            Marshal.FreeBSTR( selectedStandardName );
        }

        /// <summary>
        /// The item is disabled first, so an exception from GetLayerInFocus leaves it disabled; it
        /// is enabled only when a layer is in focus.
        /// </summary>
        private void layerStandardList_Update( object sender, UpdateUIEventArgs e )
        {
            try
            {
                e.Enabled = false;
                LayerTableRecord layer = mainForm_.LayerManagerControl.GetLayerInFocus();

                if( layer != null )
                    e.Enabled = true;
            }
            catch( IndexOutOfRangeException )
            {
            }
        }

        /// <summary>
        /// Answers the form's request for a layer's description. The cache is tried first; on a
        /// miss, the native description is read, cached under the layer name and returned. A zero
        /// native pointer returns without setting any description, and a null sender sets a null
        /// description.
        /// </summary>
        private void missingLayerDescriptions( object sender, LayerDescriptionMissingEventArgs e )
        {
            string description = null;
            LayerTableRecord layer = ( LayerTableRecord )sender;

            if( layer != null )
            {
                string key = null;

                if( layerDescriptionsCollection_ != null )
                {
                    key = layer.Name;

                    if( key != null )
                        description = layerDescriptionsCollection_.Get( key );
                }
                if( description == null )
                {
                    IntPtr descrPtr = getLayerDecription( layer.UnmanagedObject );

                    if( descrPtr == IntPtr.Zero )
                        return;

                    description = Marshal.PtrToStringBSTR( descrPtr );
                    layerDescriptionsCollection_.Add( layer.Name, description );
                    Marshal.FreeBSTR( descrPtr );
                }
            }
            e.SetDescription( description );
        }

        /// <summary>
        /// Once the native standards dialog returns, the whole cache is rebuilt from native
        /// descriptions, replacing the entries read before it.
        /// </summary>
        private void layerStandards_Click( object sender, System.EventArgs e )
        {
            standardLayerSelectDlg();
            clearAndLoadLayerDescriptionsCollection();
        }

        /// <summary>
        /// Always enabled, as are the key style, override, load, save and standard layer buttons.
        /// </summary>
        private void layerStandards_Update( object sender, UpdateUIEventArgs e )
        {
            e.Enabled = true;
        }

        /// <summary>
        /// Asks native code for a new standard filter, wraps it, creates its nested children and
        /// adds it to the view. A zero pointer from native code adds nothing.
        /// </summary>
        private void standardFilter_Click( object sender, System.EventArgs e )
        {
            IntPtr filter = newStdLayerFilterProperties();

            if( filter == IntPtr.Zero )
                return;

            LayerFilter newFilter =
                ( LayerFilter ) RXObject.Create( filter, true );

            // The children are created before AddFilter, so the filter enters the view with them
            // already present.
            createNestedChildren( filter );
            mainForm_.LayerManagerControl.LayerViewManager.AddFilter( newFilter );
        }

        /// <summary>
        /// Enabled only while the view's current filter allows nested filters.
        /// </summary>
        private void standardFilter_Update( object sender, UpdateUIEventArgs e )
        {
            if( s_MainForm_.LayerManagerControl.LayerViewManager.CurrentFilter.AllowNested )
                e.Enabled = true;
            else
                e.Enabled = false;
        }

        /// <summary>
        /// Opens the native layer creation dialog, with no managed work after it returns.
        /// </summary>
        private void addLayerByStandard_Click( object sender, System.EventArgs e )
        {
            layerCreateDlg();
        }

        private void addLayerByStandard_Update( object sender, UpdateUIEventArgs e )
        {
            e.Enabled = true;
        }
        
        private void layerKeyStyles_Click( object sender, System.EventArgs e )
        {
            layerKeyStyleDlg();
        }

        private void layerKeyStyles_Update( object sender, UpdateUIEventArgs e )
        {
            e.Enabled = true;
        }

        private void layerKeyOverrides_Click( object sender, System.EventArgs e )
        {
            layerKeyOverridesDlg();
        }

        private void layerKeyOverrides_Update( object sender, UpdateUIEventArgs e )
        {
            e.Enabled = true;
        }

        /// <summary>
        /// Loading and saving filter groups both run entirely inside native dialogs, with nothing
        /// done on the managed side afterward.
        /// </summary>
        private void loadFilterGroups_Click( object sender, System.EventArgs e )
        {
            loadFilterTreeDlg();
        }

        private void loadFilterGroups_Update( object sender, UpdateUIEventArgs e )
        {
            e.Enabled = true;
        }
        
        private void saveFilterGroups_Click( object sender, System.EventArgs e )
        {
            saveFilterTreeDlg();
        }

        private void saveFilterGroups_Update( object sender, UpdateUIEventArgs e )
        {
            e.Enabled = true;
        }

    }//public class AecLayerManagerEx...
}
