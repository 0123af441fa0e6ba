/*
 * Exercises the item browser through its tree, its lists and its context menus, covering
 * selection, connection, drag and drop, custom menu items and layout switches. All tests share one
 * browser field, which AddServer creates on first use. A settings action therefore only counts on
 * the first call in a test, and later calls add servers to the same control. The helpers walk the
 * Plant/Line1 path of the Da server and read private list views by field name. They imitate right
 * clicks, double clicks and drags by raising the protected handlers directly. Drag also ends the
 * X11 drag loop from a second thread so that the call can return.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Fenvovo.ClientAce.BrowseControls;
using Xunit;

namespace BrowseControls.Tests
{
    public class ItemBrowserJobsTests : UiTest
    {

        /// <summary>
        /// Null until the first AddServer call in a test. Tests that need an empty browser assign
        /// it themselves, as AnOpcUrlDroppedOnTheTreeIsConnected does.
        /// </summary>
        private ClientAceItemBrowser browser;

        private TreeNode AddServer(string url, Action<ClientAceItemBrowser> settings = null)
        {
            // The settings action only takes effect when the browser is created here, so passing
            // one on a later call in the same test has no effect.
            if (browser == null) browser = NewItemBrowser(settings);
            browser.AddServer(url);
            // AddServer appends a root node, so the last root is the server just added. In
            // one-server mode it is the only root left.
            return Tree(browser).Nodes.Cast<TreeNode>().Last();
        }

        private static TreeNode Line1(TreeNode server)
        {
            // Expands the server, then Plant, then Line1, finding each child by its text, and
            // returns the expanded Line1 branch.
            return Expand(Find(Expand(Find(Expand(server).Nodes, "Plant")).Nodes, "Line1"));
        }

        private static bool Browsed(TreeNode server)
        {
            // A server that is unbrowsed or disconnected holds a single "dummy" child, as the
            // tests assert after a disconnect. Any other first child means its address space was
            // read.
            return server.Nodes.Count > 0 && server.Nodes[0].Text != "dummy";
        }

        private ListView List(string name)
        {
            // Reads one of the browser's private ListView fields by name, for example "itemList"
            // or "propertyList".
            return Field<ListView>(browser, name);
        }

        private static string[] Row(ListViewItem item)
        {
            // Returns the column texts of one row in order: the item text first, then each sub
            // item.
            return item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray();
        }

        private string Property(string name)
        {
            // Single throws when the property is missing or listed twice, so a test fails rather
            // than reading the wrong row. Column 1 holds the value.
            return List("propertyList").Items.Cast<ListViewItem>().Single(i => i.Text == name).SubItems[1].Text;
        }

        /// <summary>
        /// Shows the tree's context menu on the node as a right click does and returns its item.
        /// </summary>
        private static MenuItem Menu(TreeNode node, string text)
        {
            // The point lies two pixels inside the node's bounds so that the tree's hit test lands
            // on that node. The menu is read only after the mouse down has built it for that node.
            Raise(node.TreeView, "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, node.Bounds.X + 2, node.Bounds.Y + 2, 0));
            // Single fails if the menu lacks the entry or shows it more than once.
            return node.TreeView.ContextMenu.MenuItems.Cast<MenuItem>().Single(m => m.Text == text);
        }

        /// <summary>
        /// Raises the control's ItemDrag and returns what the drag it starts carries (null if none
        /// starts). Mono's X11 drag loop (XplatUIX11.Dnd) runs until a mouse button is released; a
        /// thread reads the dragged data and ends the loop, as a release outside any drop target does.
        /// </summary>
        private static object Drag(Control control, object item)
        {
            // Reads the non-public static Dnd field of the X11 backend by reflection. The call
            // fails where that backend type is absent.
            object dnd = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11").GetField("Dnd", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            // tracking stays true while the drag loop runs, and clearing it is what lets the loop
            // end.
            FieldInfo tracking = dnd.GetType().GetField("tracking", BindingFlags.Instance | BindingFlags.NonPublic);
            object dragged = null;
            bool done = false;
            Thread ender = new Thread(() =>
            {
                // Polls every 5 ms until it has the dragged data, or until the drag call has
                // returned without starting a drag.
                while (!Volatile.Read(ref done) && dragged == null)
                {
                    Thread.Sleep(5);
                    object data = Field<object>(dnd, "drag_data");
                    // Both conditions are checked because drag_data can be set before the loop
                    // starts tracking.
                    if (data != null && (bool)tracking.GetValue(dnd))
                    {
                        dragged = data.GetType().GetField("Data").GetValue(data);
                        tracking.SetValue(dnd, false);
                        // The empty BeginInvoke posts a message, so a loop that is waiting for
                        // events wakes up and sees that tracking is false.
                        control.BeginInvoke(new MethodInvoker(delegate { }));
                    }
                }
            });
            ender.Start();
            try
            {
                // The drag loop runs on this thread inside OnItemDrag. The call returns once the
                // ender thread stops the loop, or at once if no drag starts.
                Raise(control, "OnItemDrag", new ItemDragEventArgs(MouseButtons.Left, item));
            }
            finally
            {
                // Lets the thread stop when no drag started, so Join cannot wait forever. Because
                // it sits in finally, this also holds when the handler throws.
                Volatile.Write(ref done, true);
                ender.Join();
            }
            // Null when the handler started no drag.
            return dragged;
        }

        // Job 1: selection

        [Fact]
        public void SelectingABranchListsItsItemsAndTheListSelectionIsTheSelection()
        {
            TreeNode line = Line1(AddServer(Da));
            List<int> counts = new List<int>();
            // Records the count passed with each ItemsSelected raise, including the one from
            // selecting the branch.
            browser.ItemsSelected += (s, count) => counts.Add(count);
            OpcDaItem clicked = null;
            browser.ItemDoubleClicked += (s, item) => clicked = item;

            Select(line);
            ListView items = List("itemList");
            // The columns are name, access rights, data type and full item ID; only the first four
            // are compared.
            Assert.Equal(new[] { "Counter", "read/write", "Int32", "Plant.Line1.Counter" }, Row(items.Items[0]).Take(4));
            Assert.Equal(new[] { "Setpoint", "write only", "Double", "Plant.Line1.Setpoint" }, Row(items.Items[2]).Take(4));
            Assert.Equal(new[] { "Levels", "read only", "Int32[]", "Plant.Line1.Levels" }, Row(items.Items[4]).Take(4));
            // Listing a branch's items selects none of them, so there are neither selected items
            // nor properties yet.
            Assert.Empty(browser.GetSelectedItems());
            Assert.Null(browser.GetProperties());

            items.Items[0].Selected = true;
            items.Items[4].Selected = true;
            Pump();
            // The count is 0 from selecting the branch, then 1 and 2 as the two rows are selected
            // one after the other.
            Assert.Equal(new[] { 0, 1, 2 }, counts);
            OpcDaItem[] selected = browser.GetSelectedItems();
            Assert.Equal(new[] { "Plant.Line1.Counter", "Plant.Line1.Levels" }, selected.Select(i => i.ItemName));
            // GetProperties maps each selected item to a Hashtable of property names and values.
            Assert.Equal("pieces", ((Hashtable)browser.GetProperties()[selected[0]])["EU Units"]);

            items.Items[0].Selected = false;
            // With Counter deselected only Levels remains selected, so the double click reports
            // Levels together with the URL of its server.
            Raise(items, "OnDoubleClick", EventArgs.Empty);
            Assert.Equal("Plant.Line1.Levels", clicked.ItemName);
            Assert.Equal(Da, clicked.ServerUrl.Url);
        }

        [Fact]
        public void SelectingAnItemShowsItsPropertiesAndADoubleClickNamesItsServer()
        {
            TreeNode line = Line1(AddServer(Da));
            OpcDaItem clicked = null;
            browser.ItemDoubleClicked += (s, item) => clicked = item;

            // Selecting an item node rather than a branch fills the property list and switches to
            // the properties tab.
            Select(Find(line.Nodes, "Levels"));
            // An array value is shown as its elements between braces, separated by bars.
            Assert.Equal("{ 1 | 2 | 3 }", Property("Item Value"));
            Assert.Same(Field<TabPage>(browser, "tabPageProperties"), Field<TabControl>(browser, "tabControl").SelectedTab);
            Assert.Equal("Plant.Line1.Levels", browser.GetSelectedItems().Single().ItemName);
            Assert.Equal("readable", ((Hashtable)browser.GetProperties().Values.Cast<object>().Single())["Item Access Rights"]);
            Select(Find(line.Nodes, "Setpoint"));
            // Setpoint is write only, so reading its value yields the error name in place of a
            // value.
            Assert.Equal("OPC_E_BADRIGHTS", Property("Item Value"));
            Select(Find(line.Nodes, "Counter"));
            Assert.Equal("pieces", Property("EU Units"));

            // A double click on the tree reports the node selected last, which is Counter.
            Raise(Tree(browser), "OnDoubleClick", EventArgs.Empty);
            Assert.Equal("Plant.Line1.Counter", clicked.ItemName);
            Assert.Equal(Da, clicked.ServerUrl.Url);
        }

        [Fact]
        public void AnXmlDaBranchListsItemPaths()
        {
            Select(Expand(Find(Expand(AddServer(XmlDa)).Nodes, "Tank")));
            // XML-DA items carry a fifth column, the item path "Site".
            Assert.Equal(new[] { "Level", "read only", "Double", "Tank.Level", "Site" }, Row(List("itemList").Items.Cast<ListViewItem>().Single()));
        }

        // Job 2: connection

        [Fact]
        public void DisconnectAndConnectFromTheMenuAndByProgram()
        {
            TreeNode server = Expand(AddServer(Da));
            // These two conditions are passed to Pump for the asynchronous connect and disconnect.
            // Connected means browsed children plus the connected icon; disconnected means only
            // the placeholder plus the disconnected icon.
            Func<bool> connected = () => Browsed(server) && server.ImageIndex == Resources.ICON_DASERVER;
            Func<bool> disconnected = () => !Browsed(server) && server.ImageIndex == Resources.ICON_DASERVERDISCONNECTED;
            Assert.True(connected());

            Menu(server, "Disconnect").PerformClick();
            Pump(disconnected);
            // While the server is disconnected, its menu offers an enabled Connect entry.
            Assert.True(Menu(server, "Connect").Enabled);
            Menu(server, "Connect").PerformClick();
            Pump(connected);

            Select(Find(server.Nodes, "Plant"));
            // A branch node is selected, not the server node; DisconnectSelectedServer still
            // disconnects the server that owns it.
            browser.DisconnectSelectedServer();
            Pump(disconnected);
            browser.ConnectAll();
            Pump(connected);
            // Disconnect followed at once by Connect, with no wait in between, still ends
            // connected once messages are pumped.
            browser.Disconnect(new OpcUrl(Da));
            browser.Connect(Da);
            Pump();
            Assert.True(connected());
            // The same holds for DisconnectAll followed directly by ConnectAll.
            browser.DisconnectAll();
            browser.ConnectAll();
            Pump();
            Assert.True(connected());
            browser.DisconnectAll();
            Pump(disconnected);
        }

        [Fact]
        public void RemoveServerAndResetTellWhatIsLeft()
        {
            TreeNode da = Expand(AddServer(Da));
            AddServer(XmlDa);
            ItemBrowserEventArgs removed = null;
            browser.ServerRemoved += (s, args) => removed = args;

            // Removing through the menu raises ServerRemoved with the removed URL and a count of
            // one server still left.
            Menu(da, "Remove Server").PerformClick();
            Pump();
            Assert.Equal(Da, removed.OpcUrls.Single().Url);
            Assert.Equal(1, removed.CurrentServerCount);
            Assert.Equal(new[] { XmlDa }, browser.Servers.Select(u => u.Url));
            Assert.Single(Tree(browser).Nodes);

            AddServer(Da);
            // ResetItemBrowser removes every server and reports both URLs in one event with a
            // count of zero. Their order is not fixed, hence the OrderBy.
            browser.ResetItemBrowser();
            Assert.Equal(new[] { XmlDa, Da }, removed.OpcUrls.Select(u => u.Url).OrderBy(u => u));
            Assert.Equal(0, removed.CurrentServerCount);
            Assert.Empty(Tree(browser).Nodes);
            // A server added after a reset can still be expanded, so the reset leaves the control
            // usable.
            Expand(AddServer(Da));
        }

        [Fact]
        public void OneServerModeReplacesTheServer()
        {
            // The setting is applied when the browser is created here. Adding XmlDa afterwards
            // replaces Da instead of adding a second root.
            Expand(AddServer(Da, b => b.AllowMultipleServers = false));
            TreeNode xml = AddServer(XmlDa);
            Assert.Equal(new[] { xml }, Tree(browser).Nodes.Cast<TreeNode>());
            Assert.Equal(new[] { XmlDa }, browser.Servers.Select(u => u.Url));
            browser.ConnectAll();
            Pump();
            // After ConnectAll the replacing server is browsed, and its first child is Tank.
            Assert.Equal("Tank", xml.Nodes[0].Text);
        }

        // Job 3: drag and drop

        [Fact]
        public void AnOpcUrlDroppedOnTheTreeIsConnected()
        {
            // A fresh browser with no servers, so the drop is the only way a server gets added.
            browser = NewItemBrowser();
            TreeView tree = Tree(browser);
            DragEventArgs enter = new DragEventArgs(new DataObject(new OpcUrl(Da)), 0, 10, 10, DragDropEffects.All, DragDropEffects.None);
            Raise(tree, "OnDragEnter", enter);
            // DragEnter offers Copy for data that holds an OpcUrl.
            Assert.Equal(DragDropEffects.Copy, enter.Effect);
            DragEventArgs text = new DragEventArgs(new DataObject("text"), 0, 10, 10, DragDropEffects.All, DragDropEffects.None);
            Raise(tree, "OnDragEnter", text);
            // Data without an OpcUrl, here plain text, gets None.
            Assert.Equal(DragDropEffects.None, text.Effect);

            // Dropping the OpcUrl adds that server as the only one.
            Raise(tree, "OnDragDrop", new DragEventArgs(new DataObject(new OpcUrl(Da)), 0, 10, 10, DragDropEffects.All, DragDropEffects.Copy));
            Assert.Equal(new[] { Da }, browser.Servers.Select(u => u.Url));
            // Expanding the new root checks that the dropped server can be browsed.
            Expand(tree.Nodes[0]);
        }

        [Fact]
        public void DraggedItemsCarryTheirServer()
        {
            // Showing properties in the tree lets the test try to drag a property node later.
            TreeNode line = Line1(AddServer(Da, b => b.ShowPropertiesInTree = true));
            // With XmlDa selected, the dragged item must still report the server of its own node,
            // not the server of the selection.
            Select(Expand(AddServer(XmlDa)));

            TreeNode counter = Expand(Find(line.Nodes, "Counter"));
            // A left mouse down on Counter precedes the drag, as it would in a real drag.
            Raise(Tree(browser), "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, counter.Bounds.X + 2, counter.Bounds.Y + 2, 0));
            // Dragging an item node carries an array holding one OpcDaItem.
            OpcDaItem item = ((OpcDaItem[])Drag(Tree(browser), counter)).Single();
            Assert.Equal("Plant.Line1.Counter", item.ItemName);
            Assert.Equal(Da, item.ServerUrl.Url);
            // Dragging a property node starts no drag.
            Assert.Null(Drag(Tree(browser), Find(counter.Nodes, "EU Units")));

            Select(line);
            ListView items = List("itemList");
            items.Items[1].Selected = true;
            items.Items[2].Selected = true;
            // With two rows selected, dragging from one of them carries every selected row in list
            // order, each with its server.
            OpcDaItem[] dragged = (OpcDaItem[])Drag(items, items.Items[1]);
            Assert.Equal(new[] { "Plant.Line1.Temperature", "Plant.Line1.Setpoint" }, dragged.Select(i => i.ItemName));
            Assert.Equal(Da, dragged[1].ServerUrl.Url);
        }

        // Job 4: own menu items and layout

        [Fact]
        public void OwnMenuItemsShowOnTheirKindOfNodeAndGiveTheirHandles()
        {
            object clicked = null;
            TreeNode server = AddServer(Da);
            // Adds one custom entry per node kind. Its handle is the NodeType itself, so the click
            // event shows which entry was clicked.
            foreach (NodeType type in new[] { NodeType.Server, NodeType.Branch, NodeType.Item, NodeType.Hint })
            {
                browser.AddContextMenuItem("Mine " + type, type, type);
            }
            browser.ContextMenuItemClicked += (h, args) => clicked = h;
            TreeNode line = Line1(server);
            // Pairs each node with its kind; "Read this first" is the server's hint node.
            var nodes = new[] { Tuple.Create(server, NodeType.Server), Tuple.Create(line, NodeType.Branch),
                Tuple.Create(Find(line.Nodes, "Counter"), NodeType.Item), Tuple.Create(Find(server.Nodes, "Read this first"), NodeType.Hint) };
            foreach (var node in nodes)
            {
                Menu(node.Item1, "Mine " + node.Item2).PerformClick();
                Assert.Equal(node.Item2, clicked);
                // Each node's menu holds only the custom entry of its own kind.
                Assert.Single(server.TreeView.ContextMenu.MenuItems.Cast<MenuItem>(), m => m.Text.StartsWith("Mine"));
            }
        }

        [Fact]
        public void LayoutSwitchesRebuildTheControlAndBrowseAgain()
        {
            TreeNode server = AddServer(Da);
            Line1(server);
            Panel props = Field<Panel>(browser, "panelProperties");

            // Switching a layout property rebuilds the control, which drops the browsed tree.
            browser.ShowItemList = false;
            Assert.False(Browsed(server));
            // Without the item list, the properties panel holds only the property list.
            Assert.Equal(new Control[] { List("propertyList") }, props.Controls.Cast<Control>());
            browser.ShowPropertyList = false;
            // With both lists hidden, the control holds only the browser panel.
            Assert.Equal(new Control[] { Field<Panel>(browser, "panelBrowser") }, browser.Controls.Cast<Control>());
            browser.ShowItemList = true;
            // With the item list back, the main panel returns and the properties panel holds only
            // the item list.
            Assert.Equal(new Control[] { Field<Panel>(browser, "panelMain") }, browser.Controls.Cast<Control>());
            Assert.Equal(new Control[] { List("itemList") }, props.Controls.Cast<Control>());
            browser.ShowPropertyList = true;
            // With both lists shown, the properties panel holds the tab control.
            Assert.Equal(new Control[] { Field<TabControl>(browser, "tabControl") }, props.Controls.Cast<Control>());
            Select(Line1(server));
            // Line1 lists six items once it is selected.
            Assert.Equal(6, List("itemList").Items.Count);

            browser.ShowItemsInTree = false;
            Assert.False(Browsed(server));
            TreeNode line = Line1(server);
            // Without items in the tree, Line1 keeps only the Recipe node, while the item list
            // still shows all six.
            Assert.Equal(new[] { "Recipe" }, Texts(line.Nodes));
            Select(line);
            Assert.Equal(6, List("itemList").Items.Count);
            browser.ShowItemsInTree = true;
            // Showing items in the tree again puts all six back under Line1.
            Assert.Equal(6, Line1(server).Nodes.Count);
        }
    }
}
