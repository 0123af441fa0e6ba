/*
 * Docks a server browser on the left and an item browser in the rest of the window, and links the
 * two so that double-clicking a server adds that server to the item browser. Both controls are set
 * up between BeginInit and EndInit.
 */
using System;
using System.Windows.Forms;
using Fenvovo.ClientAce.BrowseControls;

namespace BrowseControlsExample
{
    /// <summary>
    /// The host's part: a server browser and an item browser side by side; double-clicking a
    /// server in the first adds it to the second.
    /// </summary>
    public class MainForm : Form
    {
        private readonly ClientAceServerBrowser serverBrowser = new ClientAceServerBrowser();
        private readonly ClientAceItemBrowser itemBrowser = new ClientAceItemBrowser();

        public MainForm()
        {
            serverBrowser.BeginInit();
            itemBrowser.BeginInit();
            serverBrowser.Dock = DockStyle.Left;
            serverBrowser.Width = 300;
            serverBrowser.ShowWebservices = true;
            serverBrowser.ShowRecentlyUsedServers = true;
            // The selection is read when the event fires, so the server added is whichever one is
            // selected at the moment of the double-click.
            serverBrowser.ServerDoubleClicked += () => itemBrowser.AddServer(serverBrowser.GetSelectedServer());
            itemBrowser.Dock = DockStyle.Fill;
            itemBrowser.AllowMultipleServers = true;
            itemBrowser.ShowInternalServerBrowser = true;
            // The Fill control must be added first. WinForms docks controls in reverse order of
            // addition, so the left browser, added last, takes its 300 pixels before the item
            // browser fills the rest. If the two lines are swapped, the item browser covers the
            // server browser.
            Controls.Add(itemBrowser);
            Controls.Add(serverBrowser);
            Text = "OPC browse controls";
            Width = 1000;
            Height = 500;
            serverBrowser.EndInit();
            itemBrowser.EndInit();
        }

        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
