/*
 * Checks how the item browser builds its tree for DA, XML-DA and UA servers. It covers adding
 * servers, expanding address spaces, showing properties, error nodes for unknown branches and
 * servers, connection icons and browsing again. Several tests edit the XML document at StandIn
 * between expands, so the next browse reads the changed content. The last test drives the server
 * browser's Validate Server command and its ValidateServer method. Every test makes its own
 * browser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Fenvovo.ClientAce.BrowseControls;
using Xunit;

namespace BrowseControls.Tests
{
    public class ItemBrowserTests : UiTest
    {

        /// <summary>
        /// The root node of a server added to the item browser.
        /// </summary>
        private static TreeNode Root(ClientAceItemBrowser browser, string url)
        {
            // Matches roots by the URL in their Tag rather than by node text, because DA roots
            // show a name@host text while other roots show their URL.
            TreeNode node = Tree(browser).Nodes.Cast<TreeNode>().FirstOrDefault(n => n.Tag is Server && ((Server)n.Tag).Url.Url == url);
            // The failure message lists the texts of the roots that are present.
            Assert.True(node != null, "no server " + url + " in " + string.Join(", ", Texts(Tree(browser).Nodes)));
            return node;
        }

        private void EditStandIn(Action<XDocument> edit)
        {
            // Loads, edits and saves the file, so only browses made after the save see the change.
            XDocument document = XDocument.Load(StandIn);
            edit(document);
            document.Save(StandIn);
        }

        private static XElement Element(XDocument document, string itemName)
        {
            // First throws if no element has that ItemName attribute.
            return document.Descendants().First(e => (string)e.Attribute("ItemName") == itemName);
        }

        // Job 1: AddServer of each supported kind makes a root node and raises ServerAdded.
        [Fact]
        public void AddServerMakesARootNodePerServerAndRaisesServerAdded()
        {
            ClientAceItemBrowser browser = NewItemBrowser();
            List<ItemBrowserEventArgs> added = new List<ItemBrowserEventArgs>();
            browser.ServerAdded += (sender, args) => added.Add(args);

            browser.AddServer(Da);
            browser.AddServer(XmlDa);
            browser.AddServer(Ua);

            // A DA root shows ProgID@host; XML-DA and UA roots keep their URL as text.
            Assert.Equal(new[] { "StandIn.DaServer.1@localhost", XmlDa, Ua }, Texts(Tree(browser).Nodes));
            Assert.Equal(new[] { Da, XmlDa, Ua }, added.Select(a => a.OpcUrls[0].Url));
            // CurrentServerCount is the number of servers present after each add.
            Assert.Equal(new[] { 1, 2, 3 }, added.Select(a => a.CurrentServerCount));
        }

        [Fact]
        public void AddServerRefusesBadUrlsNormalisesDxAndLoopbackAndSelectsAKnownServer()
        {
            ClientAceItemBrowser browser = NewItemBrowser();
            int added = 0;
            browser.ServerAdded += (sender, args) => added++;

            // An empty URL and an opcae URL both throw ApplicationException, and neither raises
            // ServerAdded.
            Assert.Throws<ApplicationException>(() => browser.AddServer(""));
            Assert.Throws<ApplicationException>(() => browser.AddServer("opcae://localhost/StandIn.AeServer.1/{3E5E2C11-6A5B-4F45-9D1F-0B4C1D2E3F41}"));
            browser.AddServer(Da.Replace("opcda://localhost", "opcdx://127.0.0.1"));
            browser.AddServer(XmlDa);
            // Adding Da again raises no second ServerAdded, hence the count of 2. The existing
            // root is selected instead.
            browser.AddServer(Da);

            Assert.Equal(2, added);
            Assert.Equal(new[] { XmlDa, Da }, browser.Servers.Select(s => s.Url).OrderBy(u => u));
            Assert.Same(Root(browser, Da), Tree(browser).SelectedNode);
        }

        // Job 2: a DA server's address space.
        [Fact]
        public void ExpandingADaServerShowsBranchesAndItemsWithPropertiesInBrackets()
        {
            // With brackets on, each item text is followed by its access (R, W or RW) and its data
            // type.
            ClientAceItemBrowser browser = NewItemBrowser(b => b.ShowPropertiesInBrackets = true);
            browser.AddServer(Da);

            TreeNode root = Expand(Root(browser, Da));
            Assert.Equal(new[] { "Read this first", "Plant" }, Texts(root.Nodes));
            // The first child of the root is a hint node.
            Assert.Equal(Resources.ICON_HINT, root.Nodes[0].ImageIndex);
            TreeNode line1 = Expand(Find(Expand(Find(root.Nodes, "Plant")).Nodes, "Line1"));

            Assert.Equal(new[] { "Counter   [ RW, Int32 ]", "Temperature   [ R, Double ]", "Setpoint   [ W, Double ]",
                "Recipe   [ RW, String ]", "Levels   [ R, Int32[] ]", "Running   [ R, Boolean ]" }, Texts(line1.Nodes));
        }

        [Fact]
        public void PropertiesInTreeHangUnderTheExpandedItem()
        {
            ClientAceItemBrowser browser = NewItemBrowser(b => b.ShowPropertiesInTree = true);
            browser.AddServer(Da);
            TreeNode line1 = Expand(Find(Expand(Find(Expand(Root(browser, Da)).Nodes, "Plant")).Nodes, "Line1"));

            TreeNode counter = Expand(Find(line1.Nodes, "Counter"));
            TreeNode setpoint = Expand(Find(line1.Nodes, "Setpoint"));

            // Each property node holds one child with its value, here the canonical type name.
            Assert.Equal(new[] { "System.Int32" }, Texts(Find(counter.Nodes, "Item Canonical DataType").Nodes));
            Assert.Equal(new[] { "pieces" }, Texts(Find(counter.Nodes, "EU Units").Nodes));
            // Setpoint is write only, so its value property shows the error name.
            Assert.Equal(new[] { "OPC_E_BADRIGHTS" }, Texts(Find(setpoint.Nodes, "Item Value").Nodes));
        }

        [Fact]
        public void ABranchTheServerNoLongerKnowsShowsTheBranchErrorAndOneErrorNode()
        {
            ClientAceItemBrowser browser = NewItemBrowser();
            browser.AddServer(Da);
            TreeNode plant = Expand(Find(Expand(Root(browser, Da)).Nodes, "Plant"));
            // Plant has been browsed already. Line1 is removed only afterwards, so the failure
            // shows when Line1 itself is expanded.
            EditStandIn(d => Element(d, "Plant.Line1").Remove());

            TreeNode line1 = Expand(Find(plant.Nodes, "Line1"));

            // The branch gets an error icon and one child that carries the message.
            Assert.Equal(Resources.ICON_BRANCHERROR, line1.ImageIndex);
            Assert.Equal(new[] { "The item ID Plant.Line1 is not known to the server." }, Texts(line1.Nodes));
        }

        [Fact]
        public void ConnectingAndDisconnectingChangeTheServerIcon()
        {
            ClientAceItemBrowser browser = NewItemBrowser();
            browser.AddServer(Da);
            TreeNode root = Root(browser, Da);
            // A newly added server stays disconnected until it is expanded.
            Assert.Equal(Resources.ICON_DASERVERDISCONNECTED, root.ImageIndex);

            Expand(root);
            Pump(() => root.ImageIndex == Resources.ICON_DASERVER);
            browser.Disconnect(new OpcUrl(Da));
            Pump(() => root.ImageIndex == Resources.ICON_DASERVERDISCONNECTED);
            // Disconnecting drops the browsed children and leaves only the placeholder.
            Assert.Equal(new[] { "dummy" }, Texts(root.Nodes));

            // Expanding again connects again.
            Expand(root);
            Pump(() => root.ImageIndex == Resources.ICON_DASERVER);
            browser.DisconnectAll();
            Pump(() => root.ImageIndex == Resources.ICON_DASERVERDISCONNECTED);
        }

        // Job 3: XML-DA.
        [Fact]
        public void ExpandingAnXmlDaServerListsItsBranchesAndItemsWithTheirPath()
        {
            ClientAceItemBrowser browser = NewItemBrowser();
            browser.AddServer(XmlDa);

            TreeNode root = Expand(Root(browser, XmlDa));
            Assert.Equal(new[] { "Tank" }, Texts(root.Nodes));
            Select(Find(Expand(root.Nodes[0]).Nodes, "Level"));

            OpcDaItem item = browser.GetSelectedItems().Single();
            Assert.Equal("Tank.Level", item.ItemName);
            // XML-DA items keep their item path apart from the item name.
            Assert.Equal("Site", item.ItemPath);
        }

        // Job 4: Connect.
        [Fact]
        public void ConnectBrowsesAShownServerAnewAndAddsAnUnknownOne()
        {
            ClientAceItemBrowser browser = NewItemBrowser();
            browser.AddServer(Da);
            Expand(Root(browser, Da));
            // Adds an item directly under the first Server element of the file.
            EditStandIn(d => d.Descendants("Server").First().Add(new XElement("Item", new XAttribute("Name", "Added"),
                new XAttribute("ItemName", "Added"), new XAttribute("DataType", "System.Int32"), new XAttribute("AccessRights", "1"), new XAttribute("Value", "1"))));

            // Connect on a server already shown browses it again, so the added item appears as a
            // third child.
            browser.Connect(Da);
            Pump(() => Root(browser, Da).Nodes.Count == 3);
            Assert.Equal(new[] { "Read this first", "Plant", "Added" }, Texts(Root(browser, Da).Nodes));

            // Connect on a URL that is not shown adds it as a new server.
            browser.Connect(XmlDa);
            Assert.Equal(new[] { XmlDa, Da }, browser.Servers.Select(s => s.Url).OrderBy(u => u));
        }

        // Job 5: servers that cannot be browsed.
        [Fact]
        public void AnUnknownOrStoppedServerShowsOneErrorNode()
        {
            ClientAceItemBrowser browser = NewItemBrowser();
            browser.AddServer("opcda://localhost/No.Such.Server");
            browser.AddServer("opcda://localhost/StandIn.Stopped.1");

            // An unknown server and a stopped server each get a single node with their own
            // message, which names the URL.
            Assert.Equal(new[] { "The server opcda://localhost/No.Such.Server is not known on this machine." },
                Texts(Expand(Root(browser, "opcda://localhost/No.Such.Server")).Nodes));
            Assert.Equal(new[] { "The server opcda://localhost/StandIn.Stopped.1 is not running (SUSPENDED)." },
                Texts(Expand(Root(browser, "opcda://localhost/StandIn.Stopped.1")).Nodes));
        }

        // Job 6: Validate Server in the server browser.
        [Fact]
        public void ValidateServerShowsTheStatusLinesOrTheError()
        {
            ClientAceServerBrowser browser = NewServerBrowser();
            TreeNode local = Expand(Find(Tree(browser).Nodes, "Local Machine"));
            TreeNode server = Find(local.Nodes, "StandIn.DaServer.1");
            Select(server);
            ((Server)server.Tag).MenuItems.ToArray().First(m => m.Text == "Validate Server").PerformClick();
            Pump();

            // For a running server, the status lines become the node's children.
            Assert.Equal(new[] { "State: RUNNING", "Vendor: Fenvovo stand-in", "Version: 1.0.0" }, Texts(server.Nodes));

            TreeNode stopped = Find(local.Nodes, "StandIn.Stopped.1");
            Select(stopped);
            // ValidateServer does the same check on the selected node. For the stopped server the
            // error names its full URL.
            browser.ValidateServer();
            Assert.Equal(new[] { "The server opcda://localhost/StandIn.Stopped.1/{3E5E2C11-6A5B-4F45-9D1F-0B4C1D2E3F42} is not running (SUSPENDED)." }, Texts(stopped.Nodes));
        }
    }
}
