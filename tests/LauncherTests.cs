/*
 * Starts the real MainForm against a Responder that answers each request path and body with the
 * given function. The tests check the requests sent, the status bar texts, the titles of the modal
 * dialogs that Modals answers, and what the remote desktop or viewer receives. Settings are saved
 * or removed before Start, because the first broker request is made while the form is being shown.
 * Helpers find controls by name, raise protected input methods through reflection, and pump the
 * message loop while waiting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using NoVDI;
using WinLauncher;
using Xunit;

namespace Tests
{
    public class LauncherTests
    {
        const string WaitingUser = "Esperando credenciales de usuario";

        static string AuthMode(string mode)
        {
            // The mode is inserted without escaping, so it must not contain quotes or backslashes.
            return "{\"status\": \"OK\", \"auth_mode\": \"" + mode + "\"}";
        }

        static MainForm Start()
        {
            var form = new MainForm();
            form.Show();
            return form;
        }

        static T Find<T>(MainForm form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        static ToolStripItem Item(MainForm form, string name)
        {
            return Find<StatusStrip>(form, "statusStrip1").Items[name];
        }

        /// <summary>Raises a protected event method of a control as the user's key or mouse would.</summary>
        static void Raise(Control control, string method, EventArgs e)
        {
            // The lookup is on typeof(Control), so only methods that Control declares can be
            // named; Invoke still dispatches virtually to any override.
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { e });
        }

        static void WaitFor(Func<bool> condition)
        {
            // Gives up after 200 rounds of 50 ms, about 10 seconds, without failing, and the
            // asserts that follow report the timeout.
            for (int i = 0; i < 200 && !condition(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void StartShowsTheLoginWindowWaitingForTheUser()
        {
            using (var broker = new Responder((path, body) => AuthMode("user")))
            using (var modals = new Modals(form => form.Close()))
            {
                Settings.Save(broker.Port);
                using (MainForm form = Start())
                {
                    string id = Global.GetPhysicalID(0);

                    Assert.Empty(modals.Titles);
                    Assert.Equal(WaitingUser, Item(form, "tslStatus").Text);
                    Assert.Equal("ID " + id, Item(form, "tslComment").Text);
                    // The body must match connectMsg's output byte for byte, spacing included.
                    Assert.Equal(new[] { "/vdi/authmode {\"hwaddress\": \"" + id + "\"}" }, broker.Requests);
                    Assert.Equal(new System.Drawing.Size(471, 294), Find<PictureBox>(form, "pbxBackground").Image.Size);
                    Assert.NotNull(Item(form, "tsbConfig").Image);
                }
            }
        }

        [Fact]
        public void FirstStartAsksForTheSettingsAndSavesThem()
        {
            using (var broker = new Responder((path, body) => AuthMode("user")))
            using (var modals = new Modals(Modals.Configure(broker)))
            {
                // With no saved settings, the settings dialog must open before the first request,
                // and what Modals.Configure enters there must be saved.
                Settings.Remove();
                using (MainForm form = Start())
                {
                    Assert.Equal(new[] { "Configuración" }, modals.Titles);
                    Assert.Equal(new Dictionary<string, string>
                    {
                        { "Configuration.Server.proto", "http" },
                        { "Configuration.Server.name", "127.0.0.1" },
                        { "Configuration.Server.port", broker.Port.ToString() }
                    }, Global.GetConfig());
                    Assert.Equal(WaitingUser, Item(form, "tslStatus").Text);
                }
            }
        }

        [Fact]
        public void WrenchButtonReconfiguresAndContactsTheNewBroker()
        {
            using (var old = new Responder((path, body) => AuthMode("user")))
            using (var broker = new Responder((path, body) => AuthMode("user")))
            using (var modals = new Modals(Modals.Configure(broker)))
            {
                Settings.Save(old.Port);
                using (MainForm form = Start())
                {
                    // The old broker keeps only its start-up request and the new one gets exactly
                    // one, sent after the dialog.
                    Item(form, "tsbConfig").PerformClick();

                    Assert.Equal(new[] { "Configuración" }, modals.Titles);
                    Assert.Single(old.Requests);
                    Assert.Single(broker.Requests);
                }
            }
        }

        [Fact]
        public void UnreachableBrokerShowsTheErrorThenTheSettingsThenTriesAgain()
        {
            using (var broker = new Responder((path, body) => AuthMode("user")))
            using (var modals = new Modals(Modals.Configure(broker)))
            {
                // Nothing listens on a free port, so the first request fails; an Error dialog must
                // come first, then the settings dialog, then one retry at the new address.
                Settings.Save(Responder.FreePort());
                using (MainForm form = Start())
                {
                    Assert.Equal(new[] { "Error", "Configuración" }, modals.Titles);
                    Assert.Single(broker.Requests);
                    Assert.Equal(WaitingUser, Item(form, "tslStatus").Text);
                }
            }
        }

        [Fact]
        public void LoginWaitsForThePendingDesktopThenOpensItByRDP()
        {
            int asked = 0;
            using (var broker = new Responder((path, body) =>
            {
                if (path == "/vdi/authmode")
                    return AuthMode("user");
                if (JSON.AsDict(body)["password"] != "secreto")
                    return "{\"status\": \"Error\", \"message\": \"Usuario o contraseña incorrectos\"}";
                return asked++ == 0 ? "{\"status\": \"Pending\"}"
                    : "{\"status\": \"OK\", \"desktop_proto\": \"terminal_server\", \"ts_server_ip\": \"ts1\"}";
            }))
            using (var modals = new Modals(form => form.Close()))
            using (var console = new StringWriter())
            {
                Settings.Save(broker.Port);
                TextWriter stdout = Console.Out;
                // Connect on the AxMsRdpClient5 used here writes its server, domain and user to
                // Console.Out, so captured text shows that the connection was made.
                Console.SetOut(TextWriter.Synchronized(console));
                try
                {
                    using (MainForm form = Start())
                    {
                        var statuses = new List<string>();
                        Item(form, "tslStatus").TextChanged += delegate { statuses.Add(Item(form, "tslStatus").Text); };
                        var user = Find<TextBox>(form, "tbxUser");
                        var pass = Find<TextBox>(form, "tbxPass");

                        user.Text = "ana";
                        Raise(user, "OnKeyDown", new KeyEventArgs(Keys.Return));
                        Assert.True(pass.Focused);
                        pass.Text = "mala";
                        // This click must submit the wrong password; it is the cause of the single
                        // "Error del servidor" dialog asserted below.
                        Raise(Find<PictureBox>(form, "pbxBackground"), "OnClick", new MouseEventArgs(MouseButtons.Left, 1, 350, 230, 0));
                        pass.Text = "secreto";
                        Raise(pass, "OnKeyDown", new KeyEventArgs(Keys.Return));
                        // Returns once something is printed, which happens only after the Pending
                        // answer and then the OK.
                        WaitFor(() => console.ToString().Length > 0);

                        Assert.Equal(new[] { "Error del servidor" }, modals.Titles);
                        Assert.Contains("Esperando escritorio (5s)...", statuses);
                        Assert.Equal("Conectando a su escritorio...", statuses.Last());
                        Assert.Equal("/vdi/desktop {\"hwaddress\": \"" + Global.GetPhysicalID(0) + "\", \"username\": \"ana\", \"password\": \"secreto\", \"desktop\": \"\"}",
                            broker.Requests.Last());
                        // The reply names no domain, so corpdomain must come from the launcher
                        // itself.
                        Assert.Equal("Escritorio remoto: servidor ts1, dominio corpdomain, usuario ana", console.ToString().Trim());
                    }
                }
                finally
                {
                    // Restored in finally so that a failed assert does not leave later tests
                    // writing into this StringWriter.
                    Console.SetOut(stdout);
                }
            }
        }

        /// <summary>
        /// These libc calls redirect file descriptor 1 directly, which also captures child
        /// processes that Console.SetOut cannot reach.
        /// </summary>
        [DllImport("libc")]
        static extern int pipe(int[] fds);

        [DllImport("libc")]
        static extern int dup(int fd);

        [DllImport("libc")]
        static extern int dup2(int fd, int fd2);

        [DllImport("libc")]
        static extern int close(int fd);

        /// <summary>What the programs started by the action print, read until they exit.</summary>
        static string StandardOutputOf(Action action)
        {
            var fds = new int[2];
            pipe(fds);
            int saved = dup(1);
            dup2(fds[1], 1);
            // After this, fd 1 is this process's only write end of the pipe; once dup2 restores
            // stdout, only the children hold the pipe open, so reading meets end of file when they
            // exit.
            close(fds[1]);
            action();
            dup2(saved, 1);
            close(saved);
            // Opens the read end by its /proc path, which exists only on Linux, and blocks until
            // every writer is gone.
            string output = File.ReadAllText("/proc/self/fd/" + fds[0]);
            close(fds[0]);
            return output;
        }

        [Fact]
        public void TerminalWithoutAuthenticationChoosesADesktopAndStartsSpice()
        {
            using (var broker = new Responder((path, body) =>
            {
                if (path == "/vdi/authmode")
                    return AuthMode("none");
                if (JSON.AsDict(body)["desktop"] == "")
                    return "{\"status\": \"SelectDesktop\", \"message\": {\"w7\": \"Windows 7\", \"deb\": \"Debian\"}}";
                // Once the JSON escapes are read, the password is mi "clave" \ with inner quotes
                // and a trailing backslash, which tests how it is passed to the viewer.
                return "{\"status\": \"OK\", \"desktop_proto\": \"vdi\", \"presentation_proto\": \"spice\", \"spice_address\": \"127.0.0.1\", "
                    + "\"spice_port\": \"5900\", \"spice_password\": \"mi \\\"clave\\\" \\\\\"}";
            }))
            using (var modals = new Modals(form =>
            {
                if (form.Text == "Seleccione escritorio")
                {
                    // Picks the second entry; the message lists w7 and then deb, so the final
                    // request must name deb.
                    form.Controls.OfType<ListBox>().Single().SelectedIndex = 1;
                    form.Controls.OfType<Button>().Single().PerformClick();
                }
                else
                    form.Close();
            }))
            {
                Settings.Save(broker.Port);
                MainForm launcher = null;
                // The whole flow, from authmode through the desktop choice to the viewer starting,
                // must happen before Start returns, because only output written during this call
                // is captured.
                string viewer = StandardOutputOf(() => launcher = Start());
                // The launcher exits after starting the viewer: this takes the quit it leaves for the next message loop.
                Application.DoEvents();

                // With auth_mode none, the first dialog is titled with the terminal's ID, and then
                // comes the desktop choice.
                Assert.Equal(new[] { "ID terminal " + Global.GetPhysicalID(0), "Seleccione escritorio" }, modals.Titles);
                Assert.EndsWith("\"username\": \"\", \"password\": \"\", \"desktop\": \"deb\"}", broker.Requests.Last());
                // The viewer prints one argument per line, so this checks the order of the
                // arguments and that the password arrives as a single unchanged argument.
                Assert.Contains("-h\n127.0.0.1\n-p\n5900\n-f\n-w\nmi \"clave\" \\\n", viewer);
                Assert.True(launcher.IsDisposed);
            }
        }

        [Fact]
        public void PhysicalIDIsAHardwareAddress()
        {
            // Six upper-case hex pairs joined by colons, for example 00:1A:2B:3C:4D:5E.
            Assert.Matches("^([0-9A-F]{2}:){5}[0-9A-F]{2}$", Global.GetPhysicalID(0));
        }
    }
}
