/*
 * Runs the login window of a virtual desktop launcher. The constructor loads the stored settings
 * and shows the configuration dialog when "--configure" is the only argument or no settings exist;
 * then it builds the controls. On Load, AppStart creates a TCClient from a broker URL built out of
 * those settings, passes the form itself as the client's TCClientUI, and starts it. The typed user
 * name and password reach the client through ValidateUser, on Return or a click inside a fixed
 * area of the background image. Signal, SelectDesktop and Connect then update the status strip,
 * let the user pick a desktop, and launch it over RDP or SPICE.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

using NoVDI;

namespace WinLauncher
{
    /// <summary>
    /// Serves both as the visible window and as the TCClientUI handed to TCClient, so the client's
    /// progress arrives through the public members below.
    /// </summary>
    public class MainForm : Form, TCClientUI
    {
        /// <summary>
        /// Null until AppStart runs on Load. Each AppStart call replaces it with a new client, and
        /// ValidateUser, Signal and SignalNoAuthNeeded all read Client.ID.
        /// </summary>
        protected TCClient Client;
        /// <summary>
        /// Holds at least the Configuration.Server.proto, name and port entries that AppStart joins
        /// into the broker URL.
        /// </summary>
        protected Dictionary<string, string> Config;

        /// <summary>
        /// Seconds shown while waiting for a desktop; nothing shown resets it.
        /// </summary>
        int tries;

        private IContainer components;
        private TextBox tbxPass;
        private TextBox tbxUser;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel tslStatus;
        private ToolStripStatusLabel tslComment;
        private PictureBox pbxBackground;
        private ToolStripButton tsbConfig;
        private ToolStripSeparator toolStripSeparator1;

        public MainForm()
        {
            string[] args = Environment.GetCommandLineArgs();
            // The first argument is the executable path, so "--configure" is honoured only when it
            // is the sole argument.
            bool enforce = args.Length == 2 && args[1].Equals("--configure");
            // Assigns and tests in one step; a null from GetConfig counts as having no usable
            // configuration.
            bool invalid = (Config = Global.GetConfig()) == null;

            if (enforce || invalid)
            {
                // Passing the current settings prefills the dialog. With none, the dialog keeps
                // its own initial values.
                Dictionary<string, string> result = DlgConfig(defaults: Config);
                // Exits only when the dialog was cancelled and no stored configuration exists.
                if (result == null && Config == null)
                {
                    // Critic error
                    MessageBox.Show(
                        "La configuración no es válida",
                        "Error crítico"
                    );
                    // Ends the process before the main window ever appears.
                    Environment.Exit(0);
                }
                else
                {
                    Config = result;
                }
            }

            // Runs after the configuration dialog, so that dialog is shown before this form's
            // controls exist.
            InitializeComponent();
            // Broker contact waits until the form loads, so status updates have visible labels.
            Load += delegate { AppStart(); };
        }

        /// <summary>
        /// Returns the dialog's options only when it closes with OK; any other result gives null,
        /// so callers keep their settings by testing for null.
        /// </summary>
        public Dictionary<string, string> DlgConfig(Dictionary<string, string> defaults = null)
        {
            Dictionary<string, string> config = null;
            ConfigForm form;

            form = new ConfigForm(null);
            form.StartPosition = FormStartPosition.CenterScreen;
            if (defaults != null)
                form.SetOptions(defaults);

            if (form.ShowDialog() == DialogResult.OK)
                config = form.GetOptions();

            return config;
        }

        /// <summary>
        /// Sets the certificate callback again on every call. Then it reads the settings fresh from
        /// Global.GetConfig and starts a new client.
        /// </summary>
        private void AppStart()
        {
            // Accept only valid SSL certificates
            ServicePointManager.ServerCertificateValidationCallback
                = delegate (
                    object sender,
                    X509Certificate certificate,
                    X509Chain chain,
                    SslPolicyErrors sslPolicyErrors
                )
                {
                    // Process-wide: every HTTPS request through ServicePointManager is rejected on
                    // any chain, name or availability error.
                    return sslPolicyErrors == SslPolicyErrors.None;
                };

            // Start
            try
            {
                // The identifier becomes the first TCClient argument.
                string PhysicalID = Global.GetPhysicalID(0);
                Config = Global.GetConfig();
                string WorkerUrl =
                    Config["Configuration.Server.proto"]+"://"+
                    Config["Configuration.Server.name"]+":"+
                    Config["Configuration.Server.port"];

                Client = new TCClient(PhysicalID, WorkerUrl, this);
                Client.Start();
            }
            catch (WebException xn)
            {
                // A network failure shows the error, offers the configuration dialog, then
                // retries. A cancelled dialog retries with the same settings.
                HandleException(xn);
                var cfg = DlgConfig(Config);
                if (cfg != null)
                {
                    // Reload
                    Config = cfg;
                }
                // Calls itself again, so a broker that stays unreachable keeps cycling through the
                // error box and the configuration dialog.
                AppStart();
            }
            catch (Exception xn)
            {
                // Non-network errors are shown once and not retried. The form stays open, and the
                // wrench button can start AppStart again.
                HandleException(xn);
            }
        }

        /// <summary>
        /// The desktop is sent empty here; the hwaddress is the terminal ID the client holds.
        /// </summary>
        private void ValidateUser()
        {
            // The keys here are the field names the client sends for login.
            Dictionary<string, string> credentials;
            credentials =
                new Dictionary<string, string>
                {
                    { "hwaddress", Client.ID },
                    { "username", tbxUser.Text },
                    { "password", tbxPass.Text },
                    { "desktop", String.Empty },
                };

            // Credentials are stored on the client first because ValidateUser takes no arguments.
            Client.SetCredentials(credentials);
            Client.ValidateUser();
        }
        //
        // GUI Events
        //
        private void pbxBackground_MouseMove(object sender, MouseEventArgs e)
        {
            // Button region
            Rectangle region = new Rectangle(new Point(340, 220), new Size(80, 30));
            // This rectangle must match the button drawn in the background image and the one in
            // pbxBackground_Click.
            bool clicable = region.Contains(e.Location);
            // Changes the form's cursor, which also applies over the picture box.
            Cursor = (clicable) ? Cursors.Hand : Cursors.Default;
        }

        private void pbxBackground_Click(object sender, EventArgs e)
        {
            // The cast relies on Click being raised by the mouse. The picture box has TabStop off,
            // so the keyboard cannot raise it.
            MouseEventArgs ee = (MouseEventArgs)e;
            // Button region
            Rectangle region = new Rectangle(new Point(340, 220), new Size(80, 30));
            // Clicks outside the drawn button do nothing.
            if (region.Contains(ee.Location))
                ValidateUser();
        }

        private void tbxPass_KeyDown(object sender, KeyEventArgs e)
        {
            // Return in the password box submits the login.
            if (e.KeyCode == Keys.Return)
                ValidateUser();
        }

        private void tbxUser_KeyDown(object sender, KeyEventArgs e)
        {
            // Return in the user box only moves focus, so login needs both fields.
            if (e.KeyCode == Keys.Return)
                tbxPass.Focus();
        }
        /// <summary>
        /// Restarts the client even when the dialog is cancelled, and then reuses the current
        /// settings.
        /// </summary>
        private void tsbConfig_Click(object sender, EventArgs e)
        {
            // Call configuration dialog
            Dictionary<string, string> cfg = DlgConfig(Config);
            if (cfg != null)
            {
                Config = cfg;
            }
            AppStart();
        }
        //
        // TCUI Events
        //
        public void Debug(string msg, string subject = null)
        {
        }

        /// <summary>
        /// The modal box blocks until dismissed, so the caller waits for the user.
        /// </summary>
        public void HandleException(Exception xn)
        {
            MessageBox.Show(
                xn.Message,
                "Error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
            );
        }
        /// <summary>
        /// Events without a case are ignored. Every case runs on the form's controls, so the client
        /// must signal on the UI thread.
        /// </summary>
        public void Signal(Event e, Object info = null)
        {
            // Switch event
            switch (e)
            {
                case Event.AUTHENTICATING_TERMINAL:
                    tslStatus.Text = "Autenticando terminal...";
                    tslComment.Text = "ID "+Client.ID;
                    break;
                case Event.AUTHENTICATING_USER:
                    tslStatus.Text = "Validando credenciales...";
                    tslComment.Text = "ID "+Client.ID;
                    break;
                case Event.AUTH_USER_ERROR:
                    MessageBox.Show("Usuario o contraseña incorrectos");
                    tslStatus.Text = "Introduzca sus credenciales";
                    break;
                case Event.REQUEST_SENT:
                    tslStatus.Text = "Petición enviada al servidor";
                    break;
                case Event.RESPONSE_RECEIVED:
                    tslStatus.Text = "Respuesta recibida";
                    break;
                case Event.ERROR_DESKTOP_INEXISTANT:
                    tslStatus.Text = "Introduzca sus credenciales";
                    break;
                case Event.UNEXPECTED_MESSAGE:
                    MessageBox.Show("Mensaje inesperado");
                    break;
                case Event.ERROR_MESSAGE:
                    // info is expected to carry the server's error text.
                    MessageBox.Show(info as string, "Error del servidor");
                    break;
                case Event.DESKTOP_PENDING:
                    String status = "Esperando escritorio ({0}s)...";
                    // Assumes one DESKTOP_PENDING signal roughly every 5 seconds: the third shows "15s".
                    tries += 5;
                    tslStatus.Text = String.Format(status, tries);
                    // Repaints at once so the count is visible before control returns to the
                    // caller.
                    Refresh();
                    break;
                case Event.DESKTOP_READY:
                    tslStatus.Text = "Conectando a su escritorio...";
                    break;
                case Event.AUTH_NOT_NEEDED:
                    // Shows the modal notice and only afterwards sets the status to authenticated.
                    SignalNoAuthNeeded();
                    break;
                case Event.WAITING_USER_CREDS:
                    SignalReady();
                    break;
            }
        }

        /// <summary>
        /// The caption names the terminal ID so the user can report it.
        /// </summary>
        public void SignalNoAuthNeeded()
        {
            MessageBox.Show(
                "Esta terminal no necesita autenticación\nPulse aceptar para iniciar la conexión",
                "ID terminal "+Client.ID,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information
            );
            tslStatus.Text = "Terminal autenticada";
        }

        public void SignalReady()
        {
            tslStatus.Text = "Esperando credenciales de usuario";
        }

        /// <summary>
        /// The "message" entry is a JSON object whose keys are desktop identifiers and whose values
        /// are the names listed. Returns the chosen key, or null if the dialog is closed without
        /// choosing.
        /// </summary>
        public String SelectDesktop(Dictionary<string, string> pms)
        {
            String select = null;
            // A message such as {"d1":"Windows"} becomes one list item showing "Windows" whose key
            // is "d1".
            Dictionary<string, string> m = JSON.AsDict(pms["message"]);

            ListBox lbx = new ListBox();
            Button btn = new Button();
            Form f = new Form();

            f.FormBorderStyle = FormBorderStyle.Fixed3D;
            // The 300-pixel width also sets the button's centring below.
            f.Size = new Size(300, 140);
            f.StartPosition = FormStartPosition.CenterScreen;
            f.Text = "Seleccione escritorio";

            f.Controls.Add(lbx);
            f.Controls.Add(btn);

            lbx.Dock = DockStyle.Top;
            // The list's 80-pixel height is where the button is placed, so the two don't overlap.
            lbx.Height = 80;

            foreach (string i in m.Keys)
            {
                lbx.Items.Add(new Option(i, m[i]));
            }

            // lbx.Parent is f, so this closes the same dialog the button closes.
            lbx.DoubleClick += delegate {
                // A double-click on empty space leaves the dialog open.
                if (lbx.SelectedItems.Count == 1)
                {
                    (lbx.Parent as Form).DialogResult = DialogResult.OK;
                    (lbx.Parent as Form).Close();
                }
            };

            lbx.SelectedIndexChanged += delegate {
                // Enables the button only for exactly one selection.
                btn.Enabled = (lbx.SelectedItems.Count == 1);
            };

            btn.Enabled = false;
            btn.Text = "Aceptar";
            // Centred horizontally, just under the 80-pixel list.
            btn.Location = new Point((f.Width - btn.Width) / 2, 80);
            btn.Click += delegate {
                f.DialogResult = DialogResult.OK;
                f.Close();
            };

            if (f.ShowDialog() == DialogResult.OK)
            {
                // OK is reachable only with one item selected, because the button stays disabled
                // and the double-click is ignored until then.
                select = (lbx.SelectedItem as Option).key;
            }
            // Disposed only after the selection is read, since disposing the form also disposes
            // the list box.
            f.Dispose();

            return select;
        }

        /// <summary>
        /// Expects "desktop_proto" in pms, plus "presentation_proto" when that value isn't
        /// terminal_server, and the address entries of whichever branch runs.
        /// </summary>
        public void Connect(Dictionary<string, string> pms)
        {
            try
            {
                // terminal_server takes precedence over presentation_proto. If neither matches,
                // nothing is launched and the form stays as it is.
                if (pms["desktop_proto"].Equals("terminal_server"))
                {
                    // Minimised before RDP starts so the remote session is not hidden behind the
                    // launcher.
                    WindowState = FormWindowState.Minimized;

                    // The domain is fixed. User and password come from the text boxes, so they
                    // must still hold what was typed at login.
                    Dictionary<string, string> cfg = new Dictionary<string, string>
                        {
                            { "server", pms["ts_server_ip"] },
                            { "domain", "corpdomain" },
                            { "user", this.tbxUser.Text },
                            { "passwd", this.tbxPass.Text }
                        };

                    RDP rdp = new RDP(cfg);
                    rdp.Start();
                }
                else if (pms["presentation_proto"].Equals("spice"))
                {
                    // SPICE by binary
                    string address = pms["spice_address"];
                    string port = pms["spice_port"];
                    string password = pms["spice_password"];
                    Spice.Connect(address, port, password);
                    // The launcher exits after starting SPICE, while the RDP branch keeps it
                    // running minimised.
                    Application.Exit();
                }
            }
            catch (Exception xn)
            {
                // Missing keys in pms also end here as a KeyNotFoundException message.
                MessageBox.Show(xn.Message);
            }
        }

        /// <summary>
        /// components is disposed only when non-null. The controls added to Controls are released
        /// by base.Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays the borderless text boxes over the background image at fixed points. Tab order goes
        /// from the user box (8) to the password box (9), and the status strip sits under the
        /// image.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));
            this.tbxPass = new TextBox();
            this.tbxUser = new TextBox();
            this.statusStrip1 = new StatusStrip();
            this.tsbConfig = new ToolStripButton();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.tslStatus = new ToolStripStatusLabel();
            this.tslComment = new ToolStripStatusLabel();
            this.pbxBackground = new PictureBox();
            this.statusStrip1.SuspendLayout();
            ((ISupportInitialize)(this.pbxBackground)).BeginInit();
            this.SuspendLayout();
            //
            // tbxPass
            //
            this.tbxPass.BorderStyle = BorderStyle.None;
            this.tbxPass.Font = new Font("Microsoft Sans Serif", 11.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.tbxPass.Location = new Point(194, 181);
            this.tbxPass.Name = "tbxPass";
            this.tbxPass.PasswordChar = '*';
            this.tbxPass.Size = new Size(209, 17);
            this.tbxPass.TabIndex = 9;
            this.tbxPass.KeyDown += new KeyEventHandler(this.tbxPass_KeyDown);
            //
            // tbxUser
            //
            this.tbxUser.BorderStyle = BorderStyle.None;
            this.tbxUser.Font = new Font("Microsoft Sans Serif", 11.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.tbxUser.Location = new Point(194, 121);
            this.tbxUser.Name = "tbxUser";
            this.tbxUser.Size = new Size(209, 17);
            this.tbxUser.TabIndex = 8;
            this.tbxUser.KeyDown += new KeyEventHandler(this.tbxUser_KeyDown);
            //
            // statusStrip1
            //
            this.statusStrip1.Items.AddRange(new ToolStripItem[] {
                this.tsbConfig,
                this.toolStripSeparator1,
                this.tslStatus,
                this.tslComment});
            this.statusStrip1.Location = new Point(0, 290);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new Size(470, 23);
            this.statusStrip1.SizingGrip = false;
            this.statusStrip1.TabIndex = 12;
            this.statusStrip1.Text = "statusStrip1";
            //
            // tsbConfig
            //
            this.tsbConfig.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.tsbConfig.Image = global::WinLauncher.Properties.Resources.wrench;
            this.tsbConfig.Name = "tsbConfig";
            this.tsbConfig.Size = new Size(23, 21);
            this.tsbConfig.Click += new EventHandler(this.tsbConfig_Click);
            //
            // toolStripSeparator1
            //
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new Size(6, 23);
            //
            // tslStatus
            //
            this.tslStatus.AutoSize = false;
            this.tslStatus.Name = "tslStatus";
            this.tslStatus.Size = new Size(280, 18);
            this.tslStatus.Text = "Status";
            this.tslStatus.TextAlign = ContentAlignment.MiddleLeft;
            //
            // tslComment
            //
            this.tslComment.AutoSize = false;
            this.tslComment.Name = "tslComment";
            this.tslComment.Size = new Size(160, 18);
            this.tslComment.Text = "ID";
            this.tslComment.TextAlign = ContentAlignment.MiddleRight;
            //
            // pbxBackground
            //
            this.pbxBackground.Image = global::WinLauncher.Properties.Resources.designNologin;
            this.pbxBackground.Location = new Point(0, 1);
            this.pbxBackground.Name = "pbxBackground";
            this.pbxBackground.Size = new Size(471, 294);
            this.pbxBackground.SizeMode = PictureBoxSizeMode.AutoSize;
            this.pbxBackground.TabIndex = 13;
            this.pbxBackground.TabStop = false;
            this.pbxBackground.Click += new EventHandler(this.pbxBackground_Click);
            this.pbxBackground.MouseMove += new MouseEventHandler(this.pbxBackground_MouseMove);
            //
            // MainForm
            //
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackgroundImageLayout = ImageLayout.Stretch;
            this.ClientSize = new Size(470, 313);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.tbxPass);
            this.Controls.Add(this.tbxUser);
            this.Controls.Add(this.pbxBackground);
            this.DoubleBuffered = true;
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "VDI Launcher";
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            ((ISupportInitialize)(this.pbxBackground)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        //
        // Utility clases
        //
        public class Option
        {
            /// <summary>
            /// ListBox shows ToString, so users see value while key is what SelectDesktop returns.
            /// </summary>
            public string key;
            /// <summary>
            /// Shown text; the key stays hidden.
            /// </summary>
            public string value;

            public Option(string k, string v)
            {
                key = k;
                value = v;
            }

            /// <summary>
            /// Makes the list box display the name rather than the type name.
            /// </summary>
            public override string ToString()
            {
                return value;
            }
        }
    }
}
