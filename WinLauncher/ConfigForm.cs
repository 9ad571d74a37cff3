/*
 * SetOptions fills the three text boxes and GetOptions reads them back under the same
 * Configuration.Server keys, so options loaded from the config file round-trip unchanged. Cancel
 * closes with DialogResult.Cancel and saves nothing, and Enter and Escape press Accept and Cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace WinLauncher
{
    /// <summary>
    /// Asks for the broker's protocol, name and port; accepting saves them to Global.ConfigFileName().
    /// </summary>
    class ConfigForm : Form
    {
        private Label lblProto;
        private Label lblName;
        private Label lblPort;
        private TextBox tbxProto;
        private TextBox tbxName;
        private TextBox tbxPort;
        private Button btnAccept;
        private Button btnCancel;

        public ConfigForm(Configuration configuration)
        {
            InitializeComponent();
        }

        /// <summary>
        /// All three keys must be present; a missing one throws KeyNotFoundException and leaves
        /// that field and the ones after it as they were.
        /// </summary>
        public void SetOptions(Dictionary<string, string> options)
        {
            tbxProto.Text = options["Configuration.Server.proto"];
            tbxName.Text = options["Configuration.Server.name"];
            tbxPort.Text = options["Configuration.Server.port"];
        }

        public Dictionary<string, string> GetOptions()
        {
            return new Dictionary<string, string>
            {
                { "Configuration.Server.proto", tbxProto.Text },
                { "Configuration.Server.name", tbxName.Text },
                { "Configuration.Server.port", tbxPort.Text }
            };
        }

        private void btnAccept_Click(object sender, EventArgs e)
        {
            // A new user's application-data folder may not exist yet (under mono, ~/.config).
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            // Saving runs in the click handler while the dialog is still open; the modal loop
            // closes it with OK only after the handler returns.
            Global.SaveConfig(GetOptions(), Global.ConfigFileName());
        }

        private void InitializeComponent()
        {
            this.lblProto = new Label();
            this.lblName = new Label();
            this.lblPort = new Label();
            this.tbxProto = new TextBox();
            this.tbxName = new TextBox();
            this.tbxPort = new TextBox();
            this.btnAccept = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            //
            // lblProto
            //
            this.lblProto.Location = new Point(12, 15);
            this.lblProto.Name = "lblProto";
            this.lblProto.Size = new Size(80, 20);
            this.lblProto.Text = "Protocolo";
            //
            // lblName
            //
            this.lblName.Location = new Point(12, 45);
            this.lblName.Name = "lblName";
            this.lblName.Size = new Size(80, 20);
            this.lblName.Text = "Servidor";
            //
            // lblPort
            //
            this.lblPort.Location = new Point(12, 75);
            this.lblPort.Name = "lblPort";
            this.lblPort.Size = new Size(80, 20);
            this.lblPort.Text = "Puerto";
            //
            // tbxProto
            //
            this.tbxProto.Location = new Point(100, 12);
            this.tbxProto.Name = "tbxProto";
            this.tbxProto.Size = new Size(180, 20);
            this.tbxProto.TabIndex = 0;
            //
            // tbxName
            //
            this.tbxName.Location = new Point(100, 42);
            this.tbxName.Name = "tbxName";
            this.tbxName.Size = new Size(180, 20);
            this.tbxName.TabIndex = 1;
            //
            // tbxPort
            //
            this.tbxPort.Location = new Point(100, 72);
            this.tbxPort.Name = "tbxPort";
            this.tbxPort.Size = new Size(180, 20);
            this.tbxPort.TabIndex = 2;
            //
            // btnAccept
            //
            this.btnAccept.DialogResult = DialogResult.OK;
            this.btnAccept.Location = new Point(124, 108);
            this.btnAccept.Name = "btnAccept";
            this.btnAccept.Size = new Size(75, 23);
            this.btnAccept.TabIndex = 3;
            this.btnAccept.Text = "Aceptar";
            this.btnAccept.Click += new EventHandler(this.btnAccept_Click);
            //
            // btnCancel
            //
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(205, 108);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(75, 23);
            this.btnCancel.TabIndex = 4;
            this.btnCancel.Text = "Cancelar";
            //
            // ConfigForm
            //
            this.AcceptButton = this.btnAccept;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(292, 143);
            this.Controls.Add(this.lblProto);
            this.Controls.Add(this.lblName);
            this.Controls.Add(this.lblPort);
            this.Controls.Add(this.tbxProto);
            this.Controls.Add(this.tbxName);
            this.Controls.Add(this.tbxPort);
            this.Controls.Add(this.btnAccept);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ConfigForm";
            this.Text = "Configuración";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
