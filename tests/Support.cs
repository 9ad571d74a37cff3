/*
 * Provides shared test helpers. Responder serves HTTP on loopback from a background thread, and
 * Modals answers modal forms from a WinForms timer. Settings points the configuration folder at a
 * random temporary directory, and RecordingUI keeps the messages of reported exceptions. Parallel
 * test runs are off for the assembly because these helpers change process-wide state: an
 * environment variable and the open forms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using NoVDI;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A local HTTP server on 127.0.0.1 that answers each request with what the test computes from its
    /// path and body, and keeps the requests ("path body") in order.
    /// </summary>
    sealed class Responder : IDisposable
    {
        /// <summary>
        /// The port is chosen once per instance, and both Url and the listener prefix are built
        /// from it.
        /// </summary>
        public readonly int Port = FreePort();
        public readonly List<string> Requests = new List<string>();
        readonly HttpListener listener = new HttpListener();
        readonly Func<string, string, string> answer;

        public Responder(Func<string, string, string> answer)
        {
            this.answer = answer;
            // HttpListener prefixes must end with a slash, and this one matches every path on the
            // port. The listener starts before the thread, so requests sent right after
            // construction are queued rather than refused.
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            // A background thread does not keep the process alive after the tests end.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url
        {
            get { return "http://127.0.0.1:" + Port; }
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the OS pick an unused port. The probe stops at once so the
            // number can be bound again.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    // This blocks until a request arrives. Once Dispose closes the listener it
                    // throws, which ends the loop and the thread.
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string path = context.Request.Url.AbsolutePath;
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                // The lock is needed because this thread appends while a test thread may read the
                // list.
                lock (Requests)
                    Requests.Add(path + " " + body);
                byte[] bytes = Encoding.UTF8.GetBytes(answer(path, body));
                // Setting the length before writing gives the client a fixed Content-Length.
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    /// <summary>Hands each modal window the program opens (a message box, a dialog) to the test, and keeps their titles.</summary>
    sealed class Modals : IDisposable
    {
        public readonly List<string> Titles = new List<string>();
        /// <summary>
        /// A WinForms timer ticks through the UI thread's message loop, so it fires while a modal
        /// dialog's own loop runs and can act on that form directly.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };

        public Modals(Action<Form> answer)
        {
            timer.Tick += delegate
            {
                // ToList copies the matches first, because answering a form may close it and
                // change Application.OpenForms during the loop.
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
                {
                    Titles.Add(form.Text);
                    answer(form);
                }
            };
            timer.Start();
        }

        /// <summary>Fills the configuration dialog with the responder's address and accepts it; closes anything else.</summary>
        public static Action<Form> Configure(Responder broker)
        {
            return form =>
            {
                // Any other modal form is closed so the program can go on.
                if (form.Name != "ConfigForm")
                {
                    form.Close();
                    return;
                }
                // Controls[...] finds direct children by their Name, so these names must match the
                // dialog's controls.
                form.Controls["tbxProto"].Text = "http";
                form.Controls["tbxName"].Text = "127.0.0.1";
                form.Controls["tbxPort"].Text = broker.Port.ToString();
                ((Button)form.Controls["btnAccept"]).PerformClick();
            };
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }

    /// <summary>The settings file lives in a temporary application-data folder, never the user's.</summary>
    static class Settings
    {
        static readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        static Settings()
        {
            // The static constructor runs before Save or Remove first uses Folder, so the variable
            // is set before WinLauncher.Global is called.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
        }

        public static void Save(int port)
        {
            // CreateDirectory does nothing if the folder exists, and it recreates the folder after
            // Remove has deleted it.
            Directory.CreateDirectory(Folder);
            WinLauncher.Global.SaveConfig(new Dictionary<string, string>
            {
                { "Configuration.Server.proto", "http" },
                { "Configuration.Server.name", "127.0.0.1" },
                { "Configuration.Server.port", port.ToString() }
            }, WinLauncher.Global.ConfigFileName());
        }

        /// <summary>As for a new user: no settings, not even the folder.</summary>
        public static void Remove()
        {
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
        }
    }

    class RecordingUI : TCClientUI
    {
        /// <summary>
        /// Only HandleException records anything. The other members do nothing, and SelectDesktop
        /// returns null.
        /// </summary>
        public readonly List<string> Errors = new List<string>();

        public void Debug(string msg, string subject = null)
        {
        }

        public void HandleException(Exception xn)
        {
            Errors.Add(xn.Message);
        }

        public void Signal(Event signal, object info = null)
        {
        }

        public string SelectDesktop(Dictionary<string, string> pms)
        {
            return null;
        }

        public void Connect(Dictionary<string, string> pms)
        {
        }
    }
}
