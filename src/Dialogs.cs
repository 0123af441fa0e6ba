/*
 * Builds the modal dialogs on a shared base that places the given content above a row of OK and
 * Cancel buttons aligned to the right. Each derived dialog overrides the OK handler to capture its
 * result first, such as the chosen server or a new certificate. It then calls the base, which sets
 * DialogResult to OK and so closes the form. A derived handler that returns without calling the
 * base keeps the dialog open. Callers read the result properties after ShowDialog has returned OK.
 */
using System;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Fenvovo.ClientAce.OpcCmn;

namespace Fenvovo.ClientAce.BrowseControls
{
    /// <summary>
    /// Base of the dialogs: OK and Cancel buttons below the content.
    /// </summary>
    internal class OkCancelDialog : Form
    {
        protected readonly Button buttonOK = new Button();
        protected readonly Button buttonCancel = new Button();

        /// <summary>
        /// Called once from a derived constructor, after the content control has been made. It
        /// docks the content to fill the form and the buttons to the bottom.
        /// </summary>
        protected void InitializeDialog(string text, Control content, Size size)
        {
            FlowLayoutPanel panelButtons = new FlowLayoutPanel();
            // Layout is held back while controls are added and run once when it resumes.
            SuspendLayout();
            content.Dock = DockStyle.Fill;
            buttonOK.Text = "OK";
            buttonOK.Name = "buttonOK";
            buttonOK.Click += new EventHandler(buttonOK_Click);
            buttonCancel.Text = "Cancel";
            buttonCancel.Name = "buttonCancel";
            // Cancel closes the form through its DialogResult alone. OK has no DialogResult, so
            // closing is left to its click handler, which derived dialogs can stop.
            buttonCancel.DialogResult = DialogResult.Cancel;
            panelButtons.FlowDirection = FlowDirection.RightToLeft;
            panelButtons.Dock = DockStyle.Bottom;
            panelButtons.Height = 32;
            // With right-to-left flow, the first control added, Cancel, sits at the right edge and
            // OK sits to its left.
            panelButtons.Controls.Add(buttonCancel);
            panelButtons.Controls.Add(buttonOK);
            // The content is added before the button panel. Because docking runs in reverse order,
            // the bottom panel claims its 32 pixels first and the content fills what is left.
            Controls.Add(content);
            Controls.Add(panelButtons);
            // Enter runs OK's click handler, so its checks apply; Escape cancels.
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
            ClientSize = size;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            Text = text;
            ResumeLayout(false);
        }

        /// <summary>
        /// Closes with OK; derived dialogs first do their part.
        /// </summary>
        protected virtual void buttonOK_Click(object sender, EventArgs e)
        {
            // Setting DialogResult on a form shown with ShowDialog closes it.
            DialogResult = DialogResult.OK;
        }
    }

    /// <summary>
    /// Lets the user choose a server in a server browser; a double-clicked server is chosen at once.
    /// </summary>
    internal class ServerBrowserDlg : OkCancelDialog
    {
        private readonly ClientAceServerBrowser serverBrowser = new ClientAceServerBrowser();
        private OpcUrl m_Server;

        public ServerBrowserDlg()
        {
            serverBrowser.BeginInit();
            serverBrowser.ShowWebservices = true;
            serverBrowser.ShowRecentlyUsedServers = true;
            serverBrowser.SelectionChanged += new ClientAceServerBrowser.SelectionChangedEventHandler(serverBrowser_SelectionChanged);
            serverBrowser.ServerDoubleClicked += new ClientAceServerBrowser.ServerDoubleClickedEventHandler(serverBrowser_ServerDoubleClicked);
            serverBrowser.EndInit();
            // OK stays disabled until the browser reports a selected server through
            // SelectionChanged.
            buttonOK.Enabled = false;
            InitializeDialog("Select Server", serverBrowser, new Size(320, 400));
        }

        public ClientAceServerBrowser ServerBrowser
        {
            get { return serverBrowser; }
        }

        /// <summary>
        /// The chosen server.
        /// </summary>
        public OpcUrl Server
        {
            get { return m_Server; }
        }

        private void serverBrowser_SelectionChanged(bool serverIsSelected)
        {
            buttonOK.Enabled = serverIsSelected;
        }

        private void serverBrowser_ServerDoubleClicked()
        {
            // A double-click takes the same OK path, so the server is read and the dialog closes,
            // even while the OK button is still disabled.
            buttonOK_Click(this, EventArgs.Empty);
        }

        protected override void buttonOK_Click(object sender, EventArgs e)
        {
            // The selection is read only at the moment of closing. If the dialog is cancelled,
            // m_Server is never set.
            m_Server = serverBrowser.GetSelectedServer();
            base.buttonOK_Click(sender, e);
        }
    }

    /// <summary>
    /// Asks for the user name and password of a UA server.
    /// </summary>
    internal class UserNameDlg : OkCancelDialog
    {
        private readonly TextBox textUsername = new TextBox();
        private readonly TextBox textPassword = new TextBox();

        public UserNameDlg()
        {
            textPassword.UseSystemPasswordChar = true;
            InitializeDialog("User Name", FieldTable(new string[] { "User name", "Password" }, new TextBox[] { textUsername, textPassword }), new Size(300, 100));
        }

        public string Username
        {
            get { return textUsername.Text; }
            set { textUsername.Text = value; }
        }

        public string Password
        {
            get { return textPassword.Text; }
            set { textPassword.Text = value; }
        }

        /// <summary>
        /// A two-column table of labels and their text boxes.
        /// </summary>
        internal static TableLayoutPanel FieldTable(string[] labels, TextBox[] fields)
        {
            // labels[i] and fields[i] go into row i. labels must have at least as many entries as
            // fields, or the loop throws IndexOutOfRangeException.
            TableLayoutPanel table = new TableLayoutPanel();
            table.ColumnCount = 2;
            // The label column takes the width of its widest label, and the field column takes all
            // the remaining width.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int i = 0; i < fields.Length; i++)
            {
                fields[i].Dock = DockStyle.Fill;
                // Anchored only to the left, each label keeps its natural size and stays
                // left-aligned in its cell.
                table.Controls.Add(new Label { Text = labels[i], AutoSize = true, Anchor = AnchorStyles.Left }, 0, i);
                table.Controls.Add(fields[i], 1, i);
            }
            return table;
        }
    }

    /// <summary>
    /// Creates the self-signed client certificate from the fields the user checked; OK creates it.
    /// </summary>
    internal class CreateCertificateDialog : OkCancelDialog
    {
        /// <summary>
        /// The nine boxes follow the order of the labels passed in the constructor. The properties
        /// below read them by that index, so a change to one order needs the same change to the
        /// other.
        /// </summary>
        private readonly TextBox[] fields = new TextBox[9];
        private PkiCertificate m_Certificate;

        public CreateCertificateDialog()
        {
            for (int i = 0; i < fields.Length; i++)
            {
                fields[i] = new TextBox();
            }
            InitializeDialog("Create Client Certificate", UserNameDlg.FieldTable(new string[] { "Application URI", "IP address", "Domain name",
                "Common name", "Organization", "Organization unit", "Locality", "State", "Country" }, fields), new Size(420, 300));
        }

        public string ApplicationURI    { get { return fields[0].Text; } set { fields[0].Text = value; } }
        public string IPAddress         { get { return fields[1].Text; } set { fields[1].Text = value; } }
        public string DomainName        { get { return fields[2].Text; } set { fields[2].Text = value; } }
        public string CommonName        { get { return fields[3].Text; } set { fields[3].Text = value; } }
        public string Organization      { get { return fields[4].Text; } set { fields[4].Text = value; } }
        public string OrganizationUnit  { get { return fields[5].Text; } set { fields[5].Text = value; } }
        public string Locality          { get { return fields[6].Text; } set { fields[6].Text = value; } }
        public string State             { get { return fields[7].Text; } set { fields[7].Text = value; } }
        public string Country           { get { return fields[8].Text; } set { fields[8].Text = value; } }

        /// <summary>
        /// The certificate created on OK, with its private key.
        /// </summary>
        public PkiCertificate Certificate
        {
            // Set only after OK has created a certificate without error.
            get { return m_Certificate; }
        }

        protected override void buttonOK_Click(object sender, EventArgs e)
        {
            try
            {
                m_Certificate = new PkiCertificate(ApplicationURI, IPAddress, DomainName, CommonName, Organization, OrganizationUnit, Locality, State, Country);
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            base.buttonOK_Click(sender, e);
        }
    }

    /// <summary>
    /// Shows a server certificate; OK trusts it, Cancel declines.
    /// </summary>
    internal class ShowCertificateDialog : OkCancelDialog
    {
        public ShowCertificateDialog(PkiCertificate certificate)
        {
            // The DER bytes are parsed here, so malformed bytes throw in the constructor. The
            // dates that follow are shown in local time, formatted by the current culture.
            X509Certificate2 x509 = new X509Certificate2(certificate.toDER());
            TextBox text = new TextBox();
            text.Multiline = true;
            text.ReadOnly = true;
            text.ScrollBars = ScrollBars.Vertical;
            text.Text = "The server sent a certificate that is not trusted yet. Trust it?\r\n\r\n"
                + "Subject: " + x509.Subject + "\r\nIssuer: " + x509.Issuer + "\r\nApplication URI: " + certificate.ApplicationURI
                + "\r\nValid from: " + x509.NotBefore + "\r\nValid to: " + x509.NotAfter + "\r\nThumbprint: " + x509.Thumbprint;
            // Only the caption changes. The button keeps OK's handler, so choosing Trust returns
            // DialogResult.OK.
            buttonOK.Text = "Trust";
            InitializeDialog("Server Certificate", text, new Size(420, 220));
        }
    }
}
