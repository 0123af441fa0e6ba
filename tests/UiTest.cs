using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Fenvovo.ClientAce.BrowseControls;
using Fenvovo.ClientAce.OpcCmn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrowseControls.Tests
{
    /// <summary>
    /// Each test gets its own copy of the stand-in data (OPC_STANDIN), its own certificate store
    /// beside it, no kept settings files, and a shown form for the controls.
    /// </summary>
    public abstract class UiTest : IDisposable
    {
        protected const string Da = "opcda://localhost/StandIn.DaServer.1/{3E5E2C11-6A5B-4F45-9D1F-0B4C1D2E3F40}";
        protected const string XmlDa = "http://localhost:8080/StandIn/XmlDa";
        protected const string Ua = "opc.tcp://localhost:4840/StandIn";

        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "browsetest-" + Guid.NewGuid().ToString("N"));
        protected readonly string StandIn;
        protected readonly Form Form = new Form();

        protected UiTest()
        {
            Directory.CreateDirectory(Folder);
            StandIn = Path.Combine(Folder, "standin.xml");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "standin.xml"), StandIn);
            Environment.SetEnvironmentVariable("OPC_STANDIN", StandIn);
            DeleteSettings();
            CertificateConfiguration.setCertificateSource("tests", WinStoreLocation.CurrentUser, "urn:tests");
            CertificateConfiguration.CommonName = "";
            Form.Width = 900;
            Form.Height = 600;
        }

        public void Dispose()
        {
            Form.Dispose();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            foreach (string name in new[] { "ServerBrowser.config.xml", "ItemBrowser.config.xml" })
            {
                if (Directory.Exists(SettingsFile(name))) Directory.Delete(SettingsFile(name));
            }
            DeleteSettings();
            Directory.Delete(Folder, true);
        }

        protected static string SettingsFile(string name)
        {
            return Path.Combine(Application.StartupPath, name);
        }

        /// <summary>
        /// A folder takes the settings file's place in the startup folder, so it can be neither
        /// read nor created there, and the application data folder is the test's own folder.
        /// </summary>
        protected void RefuseStartupFolder(string name)
        {
            Directory.CreateDirectory(SettingsFile(name));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
        }

        private static void DeleteSettings()
        {
            File.Delete(SettingsFile("ServerBrowser.config.xml"));
            File.Delete(SettingsFile("ItemBrowser.config.xml"));
        }

        protected ClientAceServerBrowser NewServerBrowser(Action<ClientAceServerBrowser> settings = null)
        {
            ClientAceServerBrowser browser = new ClientAceServerBrowser();
            browser.BeginInit();
            browser.ShowWebservices = true;
            browser.ShowRecentlyUsedServers = true;
            if (settings != null) settings(browser);
            browser.EndInit();
            return Show(browser);
        }

        protected ClientAceItemBrowser NewItemBrowser(Action<ClientAceItemBrowser> settings = null)
        {
            ClientAceItemBrowser browser = new ClientAceItemBrowser();
            browser.BeginInit();
            browser.AllowMultipleServers = true;
            if (settings != null) settings(browser);
            browser.EndInit();
            return Show(browser);
        }

        protected T Show<T>(T control) where T : Control
        {
            control.Dock = DockStyle.Fill;
            Form.Controls.Clear();
            Form.Controls.Add(control);
            Form.Show();
            Pump();
            return control;
        }

        /// <summary>
        /// Runs the message loop until the condition holds (5 s at most) and asserts it.
        /// </summary>
        protected static void Pump(Func<bool> until = null)
        {
            Stopwatch watch = Stopwatch.StartNew();
            do
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            while ((until == null ? watch.ElapsedMilliseconds < 100 : !until()) && watch.ElapsedMilliseconds < 5000);
            if (until != null) Assert.True(until(), "condition not met in time");
        }

        protected static TreeView Tree(Control browser)
        {
            return (TreeView)browser.GetType().GetField("treeView", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(browser);
        }

        protected static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        protected static string[] Texts(TreeNodeCollection nodes)
        {
            return nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
        }

        protected static TreeNode Find(TreeNodeCollection nodes, string text)
        {
            TreeNode node = nodes.Cast<TreeNode>().FirstOrDefault(n => n.Text == text);
            Assert.True(node != null, "no node " + text + " in " + string.Join(", ", Texts(nodes)));
            return node;
        }

        /// <summary>
        /// Expands a node as a click on its plus sign does, and waits until the node has children
        /// other than the placeholder that shows the plus sign.
        /// </summary>
        protected static TreeNode Expand(TreeNode node)
        {
            node.Expand();
            Pump(() => node.Nodes.Count > 0 && node.Nodes[0].Text != "dummy" && !node.Text.Contains(";;browsing"));
            return node;
        }

        /// <summary>
        /// Raises one of the tree's events, as the tree does for the user's action.
        /// </summary>
        protected static void Raise(Control control, string onEvent, EventArgs args)
        {
            MethodInfo method = null;
            for (Type type = control.GetType(); method == null; type = type.BaseType)
            {
                method = type.GetMethod(onEvent, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            }
            method.Invoke(control, new object[] { args });
        }

        protected static void Select(TreeNode node)
        {
            node.TreeView.SelectedNode = node;
            Pump();
        }

        protected static void LabelEdit(TreeNode node, string label)
        {
            Raise(node.TreeView, "OnAfterLabelEdit", new NodeLabelEditEventArgs(node, label));
            Pump();
        }

        /// <summary>
        /// Answers the next modal dialog of type T: the step runs on each timer tick while the
        /// dialog is open, until it returns true. A dialog still open after 5 s is closed, so a
        /// failing step fails the test instead of hanging it.
        /// </summary>
        protected static void Answer<T>(Func<T, bool> step) where T : Form
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            Stopwatch watch = Stopwatch.StartNew();
            timer.Interval = 50;
            timer.Tick += (sender, args) =>
            {
                T dialog = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (dialog != null && watch.ElapsedMilliseconds > 5000)
                {
                    dialog.Close();
                }
                if (dialog != null && (!dialog.Visible || step(dialog)))
                {
                    timer.Stop();
                }
            };
            timer.Start();
        }

        protected static void Click(Form dialog, string button)
        {
            ((Button)dialog.Controls.Find(button, true)[0]).PerformClick();
        }
    }
}
