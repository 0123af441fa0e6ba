/*
 * Covers the parts of the browser that raise dialogs and use client security. These are the
 * internal server browser dialog, a UA server that needs signing, encryption and a user name, and
 * the shared CertificateConfiguration that decides which client certificate the next expand uses.
 * Modal dialogs are answered from a WinForms timer, through Answer for the server browser dialog
 * and through Dialogs here. Dialogs records each dialog shown and replies by type or closes it.
 * Certificates live in current-user Windows stores, and First and Second are made once and shared
 * through PutPairs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Fenvovo.ClientAce.BrowseControls;
using Fenvovo.ClientAce.OpcCmn;
using Fenvovo.ClientAce.OpcDaClient;
using Xunit;

namespace BrowseControls.Tests
{
    public class SecurityTests : UiTest
    {
        /// <summary>
        /// The UA security policy URI used for every secured connection in these tests.
        /// </summary>
        private const string Basic256Sha256 = "http://opcfoundation.org/UA/SecurityPolicy#Basic256Sha256";

        [Fact]
        public void InternalServerBrowserAddsTheChosenServerAndRecordsIt()
        {
            // With the internal server browser on, the tree starts with a "Click to change server"
            // node, whose double click opens ServerBrowserDlg.
            TreeView tree = Tree(NewItemBrowser(b => b.ShowInternalServerBrowser = true));
            ServerBrowserDlg seen = null;
            // The callback returns false until the local server is listed and selected, and true
            // once it has clicked OK. Selecting and clicking OK happen in separate calls.
            Answer<ServerBrowserDlg>(dialog =>
            {
                seen = dialog;
                TreeNode server = LocalServer(dialog);
                if (server == null)
                {
                    return false;
                }
                if (!server.IsSelected)
                {
                    server.TreeView.SelectedNode = server;
                    return false;
                }
                Click(dialog, "buttonOK");
                return true;
            });

            tree.SelectedNode = Find(tree.Nodes, "Click to change server");
            Raise(tree, "OnDoubleClick", EventArgs.Empty);

            Assert.Equal(new[] { "Click to change server", "StandIn.DaServer.1@localhost" }, Texts(tree.Nodes));
            // The chosen URL shows under Recently Used Servers in the dialog's own browser and is
            // written to its settings file.
            Assert.Equal(new[] { Da }, Texts(Expand(Find(Tree(seen.ServerBrowser).Nodes, "Recently Used Servers")).Nodes));
            Assert.Contains(Da, File.ReadAllText(SettingsFile("ServerBrowser.config.xml")));
        }

        [Fact]
        public void InternalServerBrowserCancelAddsNothingAndADoubleClickChooses()
        {
            TreeView tree = Tree(NewItemBrowser(b => b.ShowInternalServerBrowser = true));
            // Selects the "Click to change server" node before the double click.
            tree.SelectedNode = tree.Nodes[0];
            Answer<ServerBrowserDlg>(dialog =>
            {
                // Cancel adds no server and writes none to the settings file.
                Click(dialog, "buttonCancel");
                return true;
            });
            Raise(tree, "OnDoubleClick", EventArgs.Empty);
            Assert.Equal(new[] { "Click to change server" }, Texts(tree.Nodes));
            Assert.DoesNotContain("StandIn.DaServer.1", File.ReadAllText(SettingsFile("ServerBrowser.config.xml")));

            Answer<ServerBrowserDlg>(dialog =>
            {
                TreeNode server = LocalServer(dialog);
                if (server == null)
                {
                    return false;
                }
                // A double click on a server in the dialog chooses it, just as OK does.
                server.TreeView.SelectedNode = server;
                Raise(server.TreeView, "OnDoubleClick", EventArgs.Empty);
                return true;
            });
            Raise(tree, "OnDoubleClick", EventArgs.Empty);
            Assert.Equal(new[] { "Click to change server", "StandIn.DaServer.1@localhost" }, Texts(tree.Nodes));
        }

        [Fact]
        public void SecuredUaServerGetsACreatedClientCertificateTrustsTheServerAndAsksForTheUser()
        {
            ClientAceItemBrowser browser = NewItemBrowser();
            OpcUrl url = SecuredUrl();
            browser.AddServer(url);
            TreeNode server = Tree(browser).Nodes[0];
            string uri = null;
            // With no client certificate yet, expanding the secured server shows three dialogs in
            // order: create a certificate, accept the server's certificate, then give the user
            // name.
            string[] dialogs = Dialogs(() => Expand(server),
                Reply<CreateCertificateDialog>(d =>
                {
                    // The create dialog arrives with the configured application URI, asserted
                    // below as urn:tests.
                    uri = d.ApplicationURI;
                    d.CommonName = "Item browser tests";
                    d.Organization = "Fenvovo";
                    d.Country = "DE";
                    Click(d, "buttonOK");
                }),
                Reply<ShowCertificateDialog>(d => Click(d, "buttonOK")),
                Reply<UserNameDlg>(d => Click(d, "buttonOK")));

            Assert.Equal(new[] { "CreateCertificateDialog", "ShowCertificateDialog", "UserNameDlg" }, dialogs);
            Assert.Equal("urn:tests", uri);
            // After the dialogs the connection succeeds, and the Objects folder is browsed.
            Assert.Equal(new[] { "Objects" }, Texts(server.Nodes));
            byte[] thumbprint = CertificateConfiguration.ClientCertificateThumbprint;
            // The created certificate's thumbprint is both the configured one and the one set on
            // the URL.
            Assert.Equal(thumbprint, url.ClientCertificateThumbprint);
            // The client certificate sits with its private key in the store "tests", and the
            // accepted server certificate is in the same store.
            Assert.NotNull(PkiCertificate.fromWindowsStoreWithPrivateKey(WinStoreLocation.CurrentUser, "tests", thumbprint));
            Assert.NotNull(PkiCertificate.fromWindowsStore(WinStoreLocation.CurrentUser, "tests", PkiCertificate.fromDER(url.ServerCertificate).Thumbprint));
            // The browser settings keep the thumbprint in BitConverter.ToString form, as hex pairs
            // joined by dashes.
            Assert.Equal(BitConverter.ToString(thumbprint), KeptThumbprint());

            // A second browse asks only for the user name and uses the same certificate.
            Assert.Equal(thumbprint, Browse(browser, url));
        }

        [Fact]
        public void WrongUserNameShowsTheServersRefusal()
        {
            ClientAceItemBrowser browser = NewItemBrowser();
            OpcUrl url = new OpcUrl(Ua);
            url.UserIdentity = new UserIdentityTokenUserPassword { UserName = "operator", Password = "secret" };
            browser.AddServer(url);
            TreeNode server = Tree(browser).Nodes[0];
            string user = null;

            // Without message security only the user name dialog shows, and it arrives with the
            // user name from the URL.
            string[] dialogs = Dialogs(() => Expand(server), Reply<UserNameDlg>(d =>
            {
                user = d.Username;
                d.Password = "wrong";
                Click(d, "buttonOK");
            }));

            Assert.Equal(new[] { "UserNameDlg" }, dialogs);
            Assert.Equal("operator", user);
            // The server's refusal becomes the one child node of the server.
            Assert.Equal(new[] { "User access denied: the server refuses this user name or password." }, Texts(server.Nodes));
        }

        [Fact]
        public void CertificateConfigurationChoosesTheClientCertificateOfTheNextExpand()
        {
            PutPairs();
            List<string> changes = new List<string>();
            // Records the store name and the application URI at each ConfigurationChanged raise.
            CertificateConfiguration.CertConfChangedHandler changed = () => changes.Add(CertificateConfiguration.CertificateStoreName + " " + CertificateConfiguration.ApplicationURI);
            CertificateConfiguration.Instance.ConfigurationChanged += changed;
            try
            {
                ClientAceItemBrowser browser = NewItemBrowser();
                OpcUrl url = SecuredUrl();
                browser.AddServer(url);

                // Given only a URI, the certificate with that URI is chosen: Second.
                CertificateConfiguration.setCertificateSource("pairs", WinStoreLocation.CurrentUser, "urn:second");
                Assert.Equal(Second.Value.Thumbprint, Browse(browser, url));
                // Given both a thumbprint and a URI, the thumbprint wins: First.
                CertificateConfiguration.setCertificateSource("pairs", WinStoreLocation.CurrentUser, First.Value.Thumbprint, "urn:second");
                Assert.Equal(First.Value.Thumbprint, Browse(browser, url));
                // Given only a thumbprint, that certificate is chosen: Second.
                CertificateConfiguration.setCertificateSource("pairs", WinStoreLocation.CurrentUser, Second.Value.Thumbprint);
                Assert.Equal(Second.Value.Thumbprint, Browse(browser, url));
                // Each call raises the event once; the browser wrote back the one it found by URI.
                Assert.Equal(new[] { "pairs urn:second", "pairs urn:second", "pairs urn:second", "pairs " }, changes);

                CertificateConfiguration.CommonName = "Line 1 client";
                // The store "new" holds no certificate for urn:new, and the disconnect makes the
                // next expand connect again, so a certificate must be created.
                CertificateConfiguration.setCertificateSource("new", WinStoreLocation.CurrentUser, "urn:new");
                browser.Disconnect(url);
                string prefilled = null;
                string[] dialogs = Dialogs(() => Expand(Tree(browser).Nodes[0]),
                    Reply<CreateCertificateDialog>(d =>
                    {
                        prefilled = d.CommonName + " " + d.ApplicationURI;
                        d.Country = "DE";
                        Click(d, "buttonOK");
                    }),
                    Reply<ShowCertificateDialog>(d => Click(d, "buttonOK")),
                    Reply<UserNameDlg>(d => Click(d, "buttonOK")));
                Assert.Equal(new[] { "CreateCertificateDialog", "ShowCertificateDialog", "UserNameDlg" }, dialogs);
                // The create dialog arrives with the configured common name and application URI.
                Assert.Equal("Line 1 client urn:new", prefilled);
                // The created certificate can be found in store "new" by its URI.
                Assert.NotNull(PkiCertificate.fromWindowsStoreWithPrivateKey(WinStoreLocation.CurrentUser, "new", "urn:new"));
            }
            finally
            {
                // Unsubscribes in finally because the configuration instance is shared by every
                // test.
                CertificateConfiguration.Instance.ConfigurationChanged -= changed;
            }
        }

        [Fact]
        public void TheKeptThumbprintComesBeforeTheApplicationUriInTheNextBrowser()
        {
            PutPairs();
            RefuseStartupFolder("ItemBrowser.config.xml");
            CertificateConfiguration.setCertificateSource("pairs", WinStoreLocation.CurrentUser, "urn:first");
            ClientAceItemBrowser browser = NewItemBrowser();
            browser.AddServer(SecuredUrl());
            // The first browser uses urn:first and so picks First, whose thumbprint its settings
            // keep.
            Browse(browser, SecuredUrl());

            CertificateConfiguration.setCertificateSource("pairs", WinStoreLocation.CurrentUser, "urn:second");
            browser = NewItemBrowser();
            browser.AddServer(SecuredUrl());

            // The thumbprint kept in the settings takes precedence over urn:second set later, so
            // the new browser still uses First.
            Assert.Equal(First.Value.Thumbprint, Browse(browser, SecuredUrl()));
            // The configuration is set back to First and its URI as well.
            Assert.Equal(First.Value.Thumbprint, CertificateConfiguration.ClientCertificateThumbprint);
            Assert.Equal("urn:first", CertificateConfiguration.ApplicationURI);
            // The settings file in Folder holds First's thumbprint as BitConverter hex.
            Assert.Contains(BitConverter.ToString(First.Value.Thumbprint), File.ReadAllText(Path.Combine(Folder, "ItemBrowser.config.xml")));
        }

        [Fact]
        public void AnInvalidCountryIsRefusedAndWithoutClientCertificateTheConnectFails()
        {
            ClientAceItemBrowser browser = NewItemBrowser();
            browser.AddServer(SecuredUrl());
            TreeNode server = Tree(browser).Nodes[0];
            bool stayedOpen = false;

            string[] dialogs = Dialogs(() => Expand(server),
                Reply<CreateCertificateDialog>(d =>
                {
                    // OK without a country is refused: a message box appears, which Dialogs
                    // closes, and the dialog stays visible until Cancel.
                    Click(d, "buttonOK");
                    stayedOpen = d.Visible;
                    Click(d, "buttonCancel");
                }),
                Reply<UserNameDlg>(d => Click(d, "buttonOK")));

            Assert.True(stayedOpen);
            // Without a certificate the user name is still asked for, and then the connect fails
            // with a DAServerAPI message box.
            Assert.Equal(new[] { "CreateCertificateDialog", "MessageBoxForm Create Client Certificate", "UserNameDlg", "MessageBoxForm DAServerAPI" }, dialogs);
            Assert.Equal(new[] { "A client certificate with its private key is needed for message security." }, Texts(server.Nodes));
            // The refused creation leaves no pki folder under Folder.
            Assert.False(Directory.Exists(Path.Combine(Folder, "pki")));
        }

        /// <summary>
        /// StandIn.DaServer.1 under the dialog's Local Machine, or null while that still browses.
        /// </summary>
        private static TreeNode LocalServer(ServerBrowserDlg dialog)
        {
            // The dialog's first root is Local Machine. Expanding it starts browsing, so the
            // server may not be listed on the first call.
            TreeNode local = Tree(dialog.ServerBrowser).Nodes[0];
            local.Expand();
            return local.Nodes.Cast<TreeNode>().FirstOrDefault(n => n.Text == "StandIn.DaServer.1");
        }

        private static OpcUrl SecuredUrl()
        {
            // Builds a fresh URL on each call, using SignAndEncrypt with Basic256Sha256 and the
            // user operator.
            OpcUrl url = new OpcUrl(Ua);
            url.SecurityPolicyUri = Basic256Sha256;
            url.MessageSecurityMode = MessageSecurityMode.SignAndEncrypt;
            url.UserIdentity = new UserIdentityTokenUserPassword { UserName = "operator", Password = "secret" };
            return url;
        }

        /// <summary>
        /// Browses the added server (again) where no certificate dialog is due: only the user name
        /// is asked. Returns the thumbprint of the client certificate used.
        /// </summary>
        private static byte[] Browse(ClientAceItemBrowser browser, OpcUrl url)
        {
            // Disconnecting first makes the expand connect again, which sends it through the
            // dialogs once more.
            browser.Disconnect(url);
            TreeNode server = Tree(browser).Nodes[0];
            Assert.Equal(new[] { "UserNameDlg" }, Dialogs(() => Expand(server), Reply<UserNameDlg>(d => Click(d, "buttonOK"))));
            Assert.Equal(new[] { "Objects" }, Texts(server.Nodes));
            // Reads the thumbprint that the browser set on the URL of the server node.
            return ((Server)server.Tag).Url.ClientCertificateThumbprint;
        }

        /// <summary>
        /// Lazy creates each certificate on first use and then reuses it in later tests.
        /// </summary>
        private static readonly Lazy<PkiCertificate> First = new Lazy<PkiCertificate>(() => new PkiCertificate("urn:first", "", "localhost", "first", "Fenvovo", "", "", "", "DE"));
        private static readonly Lazy<PkiCertificate> Second = new Lazy<PkiCertificate>(() => new PkiCertificate("urn:second", "", "localhost", "second", "Fenvovo", "", "", "", "DE"));

        /// <summary>
        /// Puts the client certificates First and Second (made once: key generation is slow) into
        /// the store "pairs" beforehand, beside the server certificate.
        /// </summary>
        private static void PutPairs()
        {
            First.Value.toWindowsStoreWithPrivateKey(WinStoreLocation.CurrentUser, "pairs");
            Second.Value.toWindowsStoreWithPrivateKey(WinStoreLocation.CurrentUser, "pairs");
            byte[] server;
            // Fetches the certificate that the UA server offers for this endpoint.
            new OpcServerEnum().getCertificateForEndpoint(Ua, Basic256Sha256, MessageSecurityMode.SignAndEncrypt, out server);
            // With the server certificate already in "pairs", no ShowCertificateDialog appears, so
            // Browse sees only UserNameDlg.
            PkiCertificate.fromDER(server).toWindowsStore(WinStoreLocation.CurrentUser, "pairs");
        }

        private static string KeptThumbprint()
        {
            XmlDocument document = new XmlDocument();
            document.Load(SettingsFile("ItemBrowser.config.xml"));
            // Reads the Data attribute of ItemBrowser/CertificateThumbprint in the item browser's
            // settings file.
            return ((XmlElement)document.SelectSingleNode("ItemBrowser/CertificateThumbprint")).GetAttribute("Data");
        }

        private static KeyValuePair<Type, Action<Form>> Reply<T>(Action<T> answer) where T : Form
        {
            // Wraps the typed answer so Dialogs can find it by the form's type. The cast only runs
            // for forms of exactly that type.
            return new KeyValuePair<Type, Action<Form>>(typeof(T), form => answer((T)form));
        }

        /// <summary>
        /// Runs the action while a timer answers each modal dialog that shows up: with the answer
        /// for its type, or by closing it (a MessageBox too). The answer runs after the tick, so a
        /// dialog it opens is answered as well. Returns the dialogs in the order they showed (type
        /// name; for closed ones also the caption).
        /// </summary>
        private static string[] Dialogs(Action action, params KeyValuePair<Type, Action<Form>>[] answers)
        {
            List<string> shown = new List<string>();
            // Because seen.Add sits inside the filter, each form is handled once, though it stays
            // open over several ticks.
            HashSet<Form> seen = new HashSet<Form>();
            Stopwatch watch = Stopwatch.StartNew();
            // A WinForms timer ticks on the UI thread, so it keeps running while the action blocks
            // inside a modal loop.
            using (Timer timer = new Timer())
            {
                timer.Interval = 50;
                timer.Tick += (sender, args) =>
                {
                    // A dialog left open by a failing answer is closed rather than hanging the run.
                    if (watch.ElapsedMilliseconds > 10000)
                    {
                        // After 10 seconds every visible modal form is closed on each tick.
                        Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.Modal).ToList().ForEach(f => f.Close());
                    }
                    foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.Modal && seen.Add(f)).ToList())
                    {
                        // Types are matched exactly, so a subclass of an answered type gets no
                        // answer and is closed.
                        Action<Form> answer = answers.Where(a => a.Key == dialog.GetType()).Select(a => a.Value).FirstOrDefault();
                        shown.Add(answer != null ? dialog.GetType().Name : dialog.GetType().Name + " " + dialog.Text);
                        Form form = dialog;
                        // Without an answer the dialog is closed. Such entries also record the
                        // caption, as with "MessageBoxForm DAServerAPI".
                        form.BeginInvoke(answer != null ? (Action)(() => answer(form)) : form.Close);
                    }
                };
                // The timer starts before the action, and disposing it after the action stops
                // further ticks.
                timer.Start();
                action();
            }
            return shown.ToArray();
        }
    }
}
