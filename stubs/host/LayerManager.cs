// Stand-in for the host CAD program's layer manager window: a filter tree and a layer list with
// the host's own toolbars and menus, enough for an extension to join them and run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.LayerManager
{
    public delegate void UpdateUIHandler( object sender, UpdateUIEventArgs e );
    public delegate void LayerDescriptionMissingHandler( object sender, LayerDescriptionMissingEventArgs e );

    public class UpdateUIEventArgs : EventArgs
    {
        public bool Enabled { get; set; }
    }

    public class LayerDescriptionMissingEventArgs : EventArgs
    {
        internal string Description;

        public void SetDescription( string description )
        {
            Description = description;
        }
    }

    public class MenuItem : System.Windows.Forms.MenuItem
    {
        public event UpdateUIHandler Update;

        // Returns false when the item has no handler to ask.
        internal bool RaiseUpdate()
        {
            if( Update == null )
                return false;
            UpdateUIEventArgs e = new UpdateUIEventArgs { Enabled = Enabled };
            Update( this, e );
            Enabled = e.Enabled;
            return true;
        }
    }

    public class ToolBarButton : System.Windows.Forms.ToolBarButton
    {
        public event UpdateUIHandler Update;

        // A button without its own handler takes the answer of the item in its Tag.
        internal void RaiseUpdate()
        {
            MenuItem item = Tag as MenuItem;
            if( Update != null )
            {
                UpdateUIEventArgs e = new UpdateUIEventArgs { Enabled = Enabled };
                Update( this, e );
                Enabled = e.Enabled;
            }
            else if( item != null && item.RaiseUpdate() )
                Enabled = item.Enabled;
        }
    }

    public class LayerFilter : RXObject
    {
        internal readonly List<LayerFilter> Nested = new List<LayerFilter>();

        internal LayerFilter( string name, bool allowNested ) : base( Filter, name )
        {
            AllowNested = allowNested;
        }

        internal LayerFilter( IntPtr block ) : base( block )
        {
            AllowNested = true;
        }

        public bool AllowNested { get; private set; }

        // The filters here have no rules to generate nested filters from.
        public void GenerateNested()
        {
        }
    }

    public class LayerViewManager
    {
        private readonly LayerManagerControl control_;

        public event LayerDescriptionMissingHandler LayerDescriptionMissing;

        internal LayerViewManager( LayerManagerControl control, Database db )
        {
            control_ = control;
            CurrentDatabase = db;
            RootFilter = new LayerFilter( "All", true );
            RootFilter.Nested.Add( new LayerFilter( "All Used Layers", false ) );
        }

        public Database CurrentDatabase { get; private set; }
        public LayerFilter RootFilter { get; private set; }

        public LayerFilter CurrentFilter
        {
            get
            {
                TreeNode node = control_.Tree.SelectedNode;
                return node == null ? RootFilter : ( LayerFilter )node.Tag;
            }
        }

        public void AddLayer( LayerTableRecord layer )
        {
            CurrentDatabase.Layers.Records.Add( layer );
            control_.RefreshLayerList();
        }

        public void AddFilter( LayerFilter filter )
        {
            CurrentFilter.Nested.Add( filter );
            ReloadFilters( null );
        }

        /// <summary>Rebuilds the tree from the root and selects the given filter, or with null
        /// the one selected before.</summary>
        public void ReloadFilters( LayerFilter selected )
        {
            selected = selected ?? CurrentFilter;
            control_.Tree.Nodes.Clear();
            AddNode( control_.Tree.Nodes, RootFilter, selected );
            control_.Tree.ExpandAll();
        }

        private void AddNode( TreeNodeCollection nodes, LayerFilter filter, LayerFilter selected )
        {
            TreeNode node = nodes.Add( filter.Name );
            node.Tag = filter;
            if( filter == selected )
                control_.Tree.SelectedNode = node;
            foreach( LayerFilter nested in filter.Nested )
                AddNode( node.Nodes, nested, selected );
        }

        internal string Describe( LayerTableRecord layer )
        {
            LayerDescriptionMissingEventArgs e = new LayerDescriptionMissingEventArgs();
            if( LayerDescriptionMissing != null )
                LayerDescriptionMissing( layer, e );
            return e.Description;
        }
    }

    public class LayerManagerControl : UserControl
    {
        private delegate int FilterEditor( IntPtr filter );

        public readonly ToolBar TreeToolBar = new ToolBar(), ListToolBar = new ToolBar();
        public readonly StatusBar ListStatusBar = new StatusBar();
        public readonly ContextMenu TreeContextMenu = new ContextMenu(), ListContextMenu = new ContextMenu();
        public readonly LayerViewManager LayerViewManager;
        internal readonly TreeView Tree = new TreeView();
        private readonly ListView list_ = new ListView();

        internal LayerManagerControl( Database db )
        {
            LayerViewManager = new LayerViewManager( this, db );
            TreeToolBar.ImageList = ListToolBar.ImageList = new ImageList();
            AddButtons( TreeToolBar, "New Property Filter", "New Group Filter" );
            AddButtons( ListToolBar, "New Layer", "Delete Layer", "Set Current" );
            AddItems( TreeContextMenu, "Visibility", "Lock", "Isolate Group", "New Properties Filter...",
                "New Group Filter", "Rename", "Delete" );
            AddItems( ListContextMenu, "Set Current", "New Layer", "Delete Layer", "Select All", "Clear All" );
            TreeToolBar.ButtonClick += PerformTag;
            ListToolBar.ButtonClick += PerformTag;
            TreeContextMenu.Popup += UpdateUI;
            ListContextMenu.Popup += UpdateUI;
            Application.Idle += UpdateUI;

            Tree.ContextMenu = TreeContextMenu;
            Tree.HideSelection = false;
            Tree.NodeMouseDoubleClick += EditFilter;
            list_.ContextMenu = ListContextMenu;
            list_.View = View.Details;
            list_.FullRowSelect = true;
            list_.HideSelection = false;
            list_.Columns.Add( "Name", 150 );
            list_.Columns.Add( "Description", 250 );
            Tree.Dock = list_.Dock = DockStyle.Fill;
            // The tree comes first in the tab order, so no layer is in focus until one is picked.
            Panel left = new Panel { Dock = DockStyle.Left, Width = 260, TabIndex = 0 };
            Panel right = new Panel { Dock = DockStyle.Fill, TabIndex = 1 };
            left.Controls.AddRange( new Control[] { Tree, TreeToolBar } );
            right.Controls.AddRange( new Control[] { list_, ListToolBar, ListStatusBar } );
            Controls.AddRange( new Control[] { right, left } );
        }

        private static void AddButtons( ToolBar bar, params string[] toolTips )
        {
            foreach( string toolTip in toolTips )
            {
                bar.Buttons.Add( new ToolBarButton { ToolTipText = toolTip, ImageIndex = bar.ImageList.Images.Count } );
                bar.ImageList.Images.Add( new Bitmap( 16, 16 ) );
            }
        }

        private static void AddItems( Menu menu, params string[] texts )
        {
            foreach( string text in texts )
                menu.MenuItems.Add( new MenuItem { Text = text } );
        }

        private static void PerformTag( object sender, ToolBarButtonClickEventArgs e )
        {
            MenuItem item = e.Button.Tag as MenuItem;
            if( item != null )
                item.PerformClick();
        }

        private void UpdateUI( object sender, EventArgs e )
        {
            foreach( ToolBar bar in new[] { TreeToolBar, ListToolBar } )
                foreach( ToolBarButton button in bar.Buttons )
                    button.RaiseUpdate();
            foreach( ContextMenu menu in new[] { TreeContextMenu, ListContextMenu } )
                foreach( MenuItem item in menu.MenuItems )
                    item.RaiseUpdate();
        }

        // A filter's properties: the editor function in its native block, if it has one.
        private static void EditFilter( object sender, TreeNodeMouseClickEventArgs e )
        {
            IntPtr editor = ( ( LayerFilter )e.Node.Tag ).Editor;
            if( editor != IntPtr.Zero )
            {
                FilterEditor edit = ( FilterEditor )Marshal.GetDelegateForFunctionPointer( editor, typeof( FilterEditor ) );
                edit( ( ( LayerFilter )e.Node.Tag ).UnmanagedObject );
            }
        }

        public void RefreshFilterNode( LayerFilter filter )
        {
            LayerViewManager.ReloadFilters( null );
        }

        public void RefreshLayerList()
        {
            object focused = list_.FocusedItem == null ? null : list_.FocusedItem.Tag;
            list_.Items.Clear();
            foreach( LayerTableRecord layer in LayerViewManager.CurrentDatabase.Layers.Records )
            {
                ListViewItem item = list_.Items.Add( layer.Name );
                item.SubItems.Add( LayerViewManager.Describe( layer ) );
                item.Tag = layer;
                item.Focused = layer == focused;
            }
        }

        public LayerTableRecord GetLayerInFocus()
        {
            if( list_.FocusedItem == null )
                throw new IndexOutOfRangeException();
            return ( LayerTableRecord )list_.FocusedItem.Tag;
        }

        protected override void Dispose( bool disposing )
        {
            Application.Idle -= UpdateUI;
            base.Dispose( disposing );
        }
    }

    public class MainForm : Form
    {
        public static event EventHandler LoadForm;
        public readonly LayerManagerControl LayerManagerControl;

        public MainForm( Database db )
        {
            Text = "Layer Manager";
            Size = new Size( 760, 420 );
            LayerManagerControl = new LayerManagerControl( db ) { Dock = DockStyle.Fill };
            Controls.Add( LayerManagerControl );
        }

        // The extensions join the window first; then it shows the database's filters and layers.
        protected override void OnLoad( EventArgs e )
        {
            if( LoadForm != null )
                LoadForm( this, e );
            // Mono's ToolBar lays out only the buttons that were added, not inserted: add them again.
            foreach( ToolBar bar in new[] { LayerManagerControl.TreeToolBar, LayerManagerControl.ListToolBar } )
            {
                ArrayList buttons = new ArrayList( bar.Buttons );
                bar.Buttons.Clear();
                foreach( ToolBarButton button in buttons )
                    bar.Buttons.Add( button );
            }
            base.OnLoad( e );
            LayerManagerControl.LayerViewManager.ReloadFilters( null );
            LayerManagerControl.RefreshLayerList();
        }
    }
}
