/*
 * Tests open the host's layer manager window on a small drawing, with one extension initialized in
 * the static constructor, and act on it the way a user would by invoking the controls' protected
 * On... handlers through reflection. Open shows a MainForm, so its OnLoad raises LoadForm and
 * fills the tree and list, and Find then locates the TreeView or ListView inside it. Printed
 * redirects file descriptor 1 around an action, so text the native module writes to standard
 * output can be checked, often with a regular expression that pulls out a generated name.
 * setLayerStandardName changes a layer's standard on the native side only, to show when cached
 * descriptions are or are not refreshed. Because the extension is shared, a test that terminates
 * it must initialize it again before leaving.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.Aec;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.LayerManager;
using Xunit;
using MenuItem = System.Windows.Forms.MenuItem;
using ToolBarButton = System.Windows.Forms.ToolBarButton;

namespace Autodesk.Aec.Tests
{
    /// <summary>
    /// Each test opens the layer manager window of the host stand-in on a drawing, with the
    /// extension loaded once as the host loads it, and works it as a user would.
    /// </summary>
    public class LayerManagerExTests
    {
        /// <summary>
        /// Shared by every test; xUnit runs the tests of one class one after another, so the
        /// terminate-and-reinitialize in the unload test does not overlap the others.
        /// </summary>
        private static readonly AecLayerManagerEx extension = new AecLayerManagerEx();

        /// <summary>
        /// Initialize runs once, before any form is opened, so every window the tests open gets the
        /// extension's buttons and menus when it loads.
        /// </summary>
        static LayerManagerExTests()
        {
            extension.Initialize();
        }

        [Fact]
        public void OpeningTheWindowAddsTheExtensionsButtonsAndMenus()
        {
            using( MainForm form = Open( "A-Wall" ) )
            {
                LayerManagerControl control = form.LayerManagerControl;
                ToolBarButton[] tree = control.TreeToolBar.Buttons.Cast<ToolBarButton>().ToArray();

                // The extension's eight buttons, two of them separators with an empty tip, come
                // before the host's two, which the host added first, so the extension inserts
                // ahead of them.
                Assert.Equal( new[] { "Layer standards", "Layer key styles", "Layer key overrides", "Load filter groups",
                    "Save filter groups", "", "", "New standard filter", "New Property Filter", "New Group Filter" },
                    tree.Select( b => b.ToolTipText ) );
                // The host's own five images come first, then the strip's.
                Assert.Equal( new[] { 5, 6, 7, 9, 10, -1, -1, 11, 0, 1 }, tree.Select( b => b.ImageIndex ) );
                Assert.Equal( 2, tree.Count( b => b.Style == ToolBarButtonStyle.Separator ) );
                // Indices are positions in the merged menu, into which the host's seven items were
                // added first.
                Assert.Equal( new[] { "Layer Standards...", "Layer Key Styles...", "Layer Key Overrides...",
                    "Load Filter Groups...", "Save Filter Groups...", "New Standard Filter..." },
                    new[] { 5, 6, 7, 8, 9, 12 }.Select( i => control.TreeContextMenu.MenuItems[ i ].Text ) );
                // Only New Standard Filter... shows in the context menu; the other five items stay
                // hidden.
                Assert.Equal( new[] { false, false, false, false, false, true },
                    new[] { 5, 6, 7, 8, 9, 12 }.Select( i => control.TreeContextMenu.MenuItems[ i ].Visible ) );
                // The list bar's new button sits at index 1, right after the host's New Layer, and
                // its image index is 12, one past the tree bar's last.
                Assert.Equal( "New standard layer", control.ListToolBar.Buttons[ 1 ].ToolTipText );
                Assert.Equal( 12, control.ListToolBar.Buttons[ 1 ].ImageIndex );
                // The host's list menu has five items, so the extension's two items at 5 and 6
                // come after all of them.
                Assert.Equal( "New Standard Layer...", control.ListContextMenu.MenuItems[ 5 ].Text );
                Assert.Equal( "Change Layer Standard", control.ListContextMenu.MenuItems[ 6 ].Text );
            }
        }

        [Fact]
        public void StandardsAndKeyButtonsCallTheirDialogsAndStandardsRebuildsTheDescriptionCache()
        {
            using( MainForm form = Open( "A-Wall", "Misc" ) )
            {
                LayerManagerControl control = form.LayerManagerControl;
                ListView list = Find<ListView>( form );

                // A standard given on the native side alone leaves the cached description in the list.
                setLayerStandardName( ( ( LayerTableRecord )list.Items[ 0 ].Tag ).UnmanagedObject, "AIA" );
                // The text is still what was fetched when the form loaded, before the layer had a
                // standard.
                Assert.Equal( "", list.Items[ 0 ].SubItems[ 1 ].Text );

                // Buttons 0 to 2 are, in order, the standards, key styles and key overrides
                // buttons checked in the first test.
                string printed = Printed( () =>
                {
                    for( int i = 0; i < 3; i++ )
                        Click( control.TreeToolBar, i );
                } );
                Assert.Contains( "standardLayerSelectDlg", printed );
                Assert.Contains( "layerKeyStyleDlg", printed );
                Assert.Contains( "layerKeyOverridesDlg", printed );
                // A refresh asks for every description again; getting A Wall now, after the
                // standards dialog ran, shows the cache was rebuilt from the standard set
                // natively.
                control.RefreshLayerList();
                Assert.Equal( "A Wall", list.Items[ 0 ].SubItems[ 1 ].Text );

                // A popup of either context menu runs UpdateUI over both toolbars, so the Update
                // answers must turn these three buttons back on.
                for( int i = 0; i < 3; i++ )
                    control.TreeToolBar.Buttons[ i ].Enabled = false;
                Popup( control.TreeContextMenu );
                Assert.True( control.TreeToolBar.Buttons.Cast<ToolBarButton>().Take( 3 ).All( b => b.Enabled ) );
            }
        }

        [Fact]
        public void FilterGroupsLoadIntoTheTreeAndSaveFromItsRoot()
        {
            using( MainForm form = Open( "A-Wall" ) )
            {
                TreeView tree = Find<TreeView>( form );

                string printed = Printed( () =>
                {
                    Click( form.LayerManagerControl.TreeToolBar, 3 );
                    Click( form.LayerManagerControl.TreeToolBar, 4 );
                } );
                // The loaded group goes under the root, after All Used Layers, and carries the
                // name the module prints.
                Assert.Equal( Regex.Match( printed, "loaded (.*)" ).Groups[ 1 ].Value, tree.Nodes[ 0 ].Nodes[ 1 ].Text );
                // The save is reported for the root filter All, that is, the whole tree.
                Assert.Contains( "saved the filter tree of All", printed );
            }
        }

        [Fact]
        public void NewStandardFilterNestsUnderTheCurrentFilterAndOpensItsProperties()
        {
            using( MainForm form = Open( "A-Wall" ) )
            {
                LayerManagerControl control = form.LayerManagerControl;
                TreeView tree = Find<TreeView>( form );
                MenuItem item = control.TreeContextMenu.MenuItems[ 12 ];
                ToolBarButton button = control.TreeToolBar.Buttons[ 7 ];

                // All Used Layers was built with allowNested false, so the item and the button are
                // disabled while it is selected.
                tree.SelectedNode = tree.Nodes[ 0 ].Nodes[ 0 ];
                Popup( control.TreeContextMenu );
                Assert.False( item.Enabled );
                Assert.False( button.Enabled );
                // The root All allows nesting, and the same popup enables both.
                tree.SelectedNode = tree.Nodes[ 0 ];
                Popup( control.TreeContextMenu );
                Assert.True( item.Enabled );
                Assert.True( button.Enabled );

                // With All selected, the click creates the filter under it, prints its name, and
                // generates its nested children at once.
                string printed = Printed( () => Click( control.TreeToolBar, 7 ) );
                string made = Regex.Match( printed, "created (.*) under All" ).Groups[ 1 ].Value;
                Assert.Contains( "createNestedChildren: " + made, printed );
                // AddFilter appends to the current filter's nested list, so the new node comes
                // second, after All Used Layers.
                Assert.Equal( made, tree.Nodes[ 0 ].Nodes[ 1 ].Text );

                // A double-click runs EditFilter, which calls the editor function stored in the
                // filter's native block; the printed line names the new filter.
                printed = Printed( () => DoubleClick( tree, tree.Nodes[ 0 ].Nodes[ 1 ] ) );
                Assert.Contains( "stdLayerFilterProperties: " + made, printed );
            }
        }

        [Fact]
        public void AfterUnloadFilterPropertiesNoLongerReachTheExtension()
        {
            using( MainForm form = Open( "A-Wall" ) )
            {
                TreeView tree = Find<TreeView>( form );
                // Creates a standard filter, as the previous test does, at the second place under
                // the root.
                Click( form.LayerManagerControl.TreeToolBar, 7 );

                // After Terminate the filter is still in the tree, but its double-click must no
                // longer print the properties line.
                extension.Terminate();
                try
                {
                    Assert.DoesNotContain( "stdLayerFilterProperties",
                        Printed( () => DoubleClick( tree, tree.Nodes[ 0 ].Nodes[ 1 ] ) ) );
                }
                finally
                {
                    // Loaded again, the extension would join each window twice without this.
                    typeof( MainForm ).GetField( "LoadForm", BindingFlags.Static | BindingFlags.NonPublic ).SetValue( null, null );
                    // In finally, so later tests find the extension loaded again even when the
                    // assertion fails.
                    extension.Initialize();
                }
            }
        }

        [Fact]
        public void NewStandardLayerIsListedWithItsDescription()
        {
            using( MainForm form = Open( "A-Wall" ) )
            {
                ListView list = Find<ListView>( form );

                // List bar button 1 is the new standard layer button.
                string printed = Printed( () => Click( form.LayerManagerControl.ListToolBar, 1 ) );
                // \S+ stops at the first whitespace, so only the layer name is taken.
                string made = Regex.Match( printed, "created layer (\\S+)" ).Groups[ 1 ].Value;
                // AddLayer appends the record and refreshes the list, so the new layer follows
                // A-Wall.
                Assert.Equal( made, list.Items[ 1 ].Text );
                // Its description is its name with hyphens turned to spaces, just as A-Wall gives
                // A Wall in the standards test.
                Assert.Equal( made.Replace( '-', ' ' ), list.Items[ 1 ].SubItems[ 1 ].Text );

                // Fetched once, the description is cached: the list keeps it when the native side
                // drops the layer's standard and reloads the list.
                setLayerStandardName( ( ( LayerTableRecord )list.Items[ 1 ].Tag ).UnmanagedObject, "" );
                Assert.Equal( made.Replace( '-', ' ' ), list.Items[ 1 ].SubItems[ 1 ].Text );
            }
        }

        [Fact]
        public void ChangeLayerStandardOffersConformingStandardsAndSetsThePickedOne()
        {
            using( MainForm form = Open( "A-Wall", "Misc" ) )
            {
                LayerManagerControl control = form.LayerManagerControl;
                ListView list = Find<ListView>( form );
                MenuItem change = control.ListContextMenu.MenuItems[ 6 ];

                // No list item has focus yet, since the tree comes first in the tab order, so
                // Change Layer Standard is disabled.
                Popup( control.ListContextMenu );
                Assert.False( change.Enabled );

                // Misc is focused and the submenu built without a popup; the two standards are
                // listed, neither enabled nor checked.
                list.Items[ 1 ].Focused = true;
                // Only the standards that exist are asked for by index.
                Assert.Equal( "", Printed( change.PerformSelect ) );
                Assert.Equal( new[] { "AIA", "BS1192" }, change.MenuItems.Cast<MenuItem>().Select( i => i.Text ) );
                Assert.True( change.MenuItems.Cast<MenuItem>().All( i => !i.Enabled && !i.Checked ) );

                list.Items[ 0 ].Focused = true;
                // With A-Wall focused, the popup enables the item.
                Popup( control.ListContextMenu );
                Assert.True( change.Enabled );
                change.PerformSelect();
                // Only AIA is enabled for A-Wall, and neither is checked while the layer has no
                // standard.
                Assert.Equal( new[] { true, false }, change.MenuItems.Cast<MenuItem>().Select( i => i.Enabled ) );
                Assert.True( change.MenuItems.Cast<MenuItem>().All( i => !i.Checked ) );

                // Picking AIA updates the description in the list without an explicit refresh.
                change.MenuItems[ 0 ].PerformClick();
                Assert.Equal( "A Wall", list.Items[ 0 ].SubItems[ 1 ].Text );
                // Built again, the submenu checks AIA, the standard now set.
                change.PerformSelect();
                Assert.Equal( new[] { true, false }, change.MenuItems.Cast<MenuItem>().Select( i => i.Checked ) );
            }
        }

        [Fact]
        public void TheDllCarriesItsVersionAndCopyright()
        {
            // Reads the file version resource of the extension's assembly, to compare with the
            // assembly version from its metadata.
            FileVersionInfo info = FileVersionInfo.GetVersionInfo( typeof( AecLayerManagerEx ).Assembly.Location );

            Assert.Equal( new Version( 5, 7, 68, 0 ), typeof( AecLayerManagerEx ).Assembly.GetName().Version );
            Assert.Equal( "5.7.68.0", info.FileVersion );
            Assert.StartsWith( "(C) Copyright Example Software", info.LegalCopyright );
        }

        /// <summary>
        /// Show raises OnLoad, which lets the extension join and then fills the tree and list;
        /// callers dispose the form through using.
        /// </summary>
        private static MainForm Open( params string[] layerNames )
        {
            MainForm form = new MainForm( new Database( layerNames ) );
            form.Show();
            return form;
        }

        /// <summary>
        /// Depth-first search in Controls order; returns the first control of type T, or null if
        /// there is none.
        /// </summary>
        private static T Find<T>( Control parent ) where T : Control
        {
            foreach( Control child in parent.Controls )
            {
                T found = child as T ?? Find<T>( child );
                if( found != null )
                    return found;
            }
            return null;
        }

        // The host's own handlers, as a click, a right-click or a double-click runs them.
        private static void Raise( object control, string method, EventArgs e )
        {
            // GetMethod with NonPublic finds the protected On... methods of the WinForms control
            // classes; calling them raises the events as a user action would, so handlers such as
            // PerformTag and UpdateUI run.
            control.GetType().GetMethod( method, BindingFlags.Instance | BindingFlags.NonPublic ).Invoke( control, new object[] { e } );
        }

        private static void Click( ToolBar bar, int index )
        {
            Raise( bar, "OnButtonClick", new ToolBarButtonClickEventArgs( bar.Buttons[ index ] ) );
        }

        private static void Popup( ContextMenu menu )
        {
            Raise( menu, "OnPopup", EventArgs.Empty );
        }

        private static void DoubleClick( TreeView tree, TreeNode node )
        {
            // Left button, two clicks, at point 0,0.
            Raise( tree, "OnNodeMouseDoubleClick", new TreeNodeMouseClickEventArgs( node, MouseButtons.Left, 2, 0, 0 ) );
        }

        /// <summary>
        /// Calls the native module directly, with no managed code in between, to set a layer's
        /// standard; the string crosses as a BSTR.
        /// </summary>
        [DllImport( "AecLayerManagerUI.arx" )]
        private static extern void setLayerStandardName( IntPtr layer, [MarshalAs( UnmanagedType.BStr )] string standard );
        /// <summary>
        /// These libc calls only work where libc can be loaded, as on Linux or macOS.
        /// </summary>
        [DllImport( "libc" )]
        private static extern int open( string path, int flags );
        [DllImport( "libc" )]
        private static extern int dup( int fd );
        [DllImport( "libc" )]
        private static extern int dup2( int fd, int fd2 );
        [DllImport( "libc" )]
        private static extern int close( int fd );

        // What the native module prints to standard output while the action runs.
        private static string Printed( Action action )
        {
            string path = Path.GetTempFileName();
            // dup keeps a copy of standard output to restore later; flag 1 is O_WRONLY, enough
            // because GetTempFileName has already created the empty file.
            int saved = dup( 1 ), file = open( path, 1 );
            // Once fd 1 points at the temp file, the descriptor from open is no longer needed and
            // is closed.
            dup2( file, 1 );
            close( file );
            try
            {
                action();
            }
            finally
            {
                // Restored in finally, so a failing action does not leave standard output pointing
                // at the file.
                dup2( saved, 1 );
                close( saved );
            }
            // Read only after fd 1 is restored.
            string printed = File.ReadAllText( path );
            File.Delete( path );
            return printed;
        }
    }
}
