/*
 * Window that configures and runs the server. On Load it copies settings into PublicFeilds, builds
 * the three connection strings, and starts HttpServer only after LicenseAuth_Master succeeds. A
 * one-second timer then keeps showing the licence line and the current ErrorOnException.
 */
using System;
using System.Windows.Forms;
using AppConfiguration;
using Bazaryab_Server;

namespace WindowsFormsApplication4
{
    /// <summary>
    /// The main window: loads the settings, asks the master server for this server's licence,
    /// starts the listener only when it is granted, and shows the latest handler message.
    /// </summary>
    public class Form1 : Form
    {
        private readonly Label status = new Label { Dock = DockStyle.Fill };
        /// <summary>
        /// This is the Windows Forms timer, so Tick and the Label update run on the UI thread.
        /// </summary>
        private readonly Timer refresh = new Timer { Interval = 1000 };
        private HttpServer server;
        private string licence;

        public Form1()
        {
            Text = "Bazaryab Server";
            Width = 640;
            Height = 240;
            Controls.Add(status);
            Load += Form1_Load;
            // server stays null when the licence is refused, hence the null check.
            FormClosed += (s, e) => { if (server != null) server.Stop(); };
            refresh.Tick += (s, e) => ShowStatus();
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            PublicFeilds.IP_SolrirexMaster = AppConfigurations.IP_SolrirexMaster;
            PublicFeilds.IP_DastyarOwnerCo = AppConfigurations.IP_DastyarOwnerCo;
            PublicFeilds.SQLInstanceName_DastyarOwnerCo = AppConfigurations.SQLInstanceName_DastyarOwnerCo;
            PublicFeilds.SQLUser_DastyarOwnerCo = AppConfigurations.SQLUser_DastyarOwnerCo;
            PublicFeilds.SQLPass_DastyarOwnerCo = AppConfigurations.SQLPass_DastyarOwnerCo;
            PublicFeilds.MarketingAssitantPort = AppConfigurations.MarketingAssitantPort;

            // All three databases use the same SQL login. Master is on IP_SolrirexMaster, and the
            // other two are on IP_DastyarOwnerCo.
            string login = ";User ID=" + PublicFeilds.SQLUser_DastyarOwnerCo + ";Password=" + PublicFeilds.SQLPass_DastyarOwnerCo;
            PublicFeilds.connetionString_Master = "Data Source=" + PublicFeilds.IP_SolrirexMaster + ";Initial Catalog=SolrirexMaster" + login;
            PublicFeilds.connetionString_BazaryabDB = "Data Source=" + PublicFeilds.IP_DastyarOwnerCo + ";Initial Catalog=BazaryabDB" + login;
            PublicFeilds.connetionString_CustomerDB = "Data Source=" + PublicFeilds.IP_DastyarOwnerCo + ";Initial Catalog=CustomerDB" + login;

            // Runs on the UI thread during Load, so the window is not shown until the master
            // server answers.
            if (PublicMethods.LicenseAuth_Master(PublicFeilds.IP_DastyarOwnerCo))
            {
                Text = PublicFeilds.CompanyName;
                server = new HttpServer();
                // The port setting is used whole as the HttpListener prefix. It must therefore be
                // a full prefix with scheme, host, port and a trailing slash, or Prefixes.Add
                // throws.
                server.Start(PublicFeilds.MarketingAssitantPort);
                licence = "Licence granted: listening on " + PublicFeilds.MarketingAssitantPort;
            }
            else
            {
                licence = "Licence refused by the master server: nothing is served.";
            }
            ShowStatus();
            refresh.Start();
        }

        private void ShowStatus()
        {
            // Shows whatever message was written last, by any handler, so an earlier error can be
            // overwritten within the second.
            status.Text = licence + Environment.NewLine + PublicFeilds.ErrorOnException;
        }
    }
}
