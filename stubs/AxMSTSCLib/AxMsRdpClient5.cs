// Stand-in for the Remote Desktop ActiveX control (AxMSTSCLib), which exists only on Windows: a plain
// Windows Forms control with the members RDP.cs uses. It rebuilds nothing of the Remote Desktop host:
// Connect only reports the server, domain and user it was given (never the password).
using System;
using System.Windows.Forms;

namespace AxMSTSCLib
{
    public class AxMsRdpClient5 : Control
    {
        public int ColorDepth { get; set; }
        public bool FullScreen { get; set; }
        public string UserName { get; set; }
        public string Server { get; set; }
        public string Domain { get; set; }
        public AdvancedSettings AdvancedSettings2 { get; } = new AdvancedSettings();
        public AdvancedSettings AdvancedSettings6 { get { return AdvancedSettings2; } }

        public event EventHandler OnDisconnected;

        public void Connect()
        {
            Text = string.Format("Escritorio remoto: servidor {0}, dominio {1}, usuario {2}", Server, Domain, UserName);
            Console.WriteLine(Text);
        }

        public class AdvancedSettings
        {
            public string ClearTextPassword { get; set; }
            public int AudioRedirectionMode { get; set; }
            public bool RedirectClipboard { get; set; }
        }
    }
}
