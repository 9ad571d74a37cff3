/*
 * Starts spicy.exe from a spice folder next to the executable, passing the host, the port, the
 * full-screen flag and an optional password, each quoted.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace WinLauncher
{
	/**
	 * Launcher for remote-viewer		
	*/

	class Spice
	{
		
		static public void Connect (string server, string port, string pass = null)
		{
			string args = string.Format ("-h {0} -p {1} -f", Quote (server), Quote (port));
			if (pass != null)
				args += " -w " + Quote (pass);
			string dir = Path.GetDirectoryName (Application.ExecutablePath);			
			string exe = dir + @"\spice\spicy.exe";
			Process.Start (exe, args);
		}

		static string Quote (string value)
		{
			if (value == null)
				return "\"\"";
			StringBuilder sb = new StringBuilder ("\"");
			int slashes = 0;
			foreach (char c in value)
			{
				// Backslashes are held back until the next character is known: they are doubled
				// plus one before a quote and doubled before the closing quote, so a\"b becomes
				// "a\\\"b".
				if (c == '\\')
				{
					slashes++;
					continue;
				}
				if (c == '"')
					sb.Append ('\\', slashes * 2 + 1);
				else
					sb.Append ('\\', slashes);
				slashes = 0;
				sb.Append (c);
			}
			sb.Append ('\\', slashes * 2);
			sb.Append ('"');
			return sb.ToString ();
		}

	}
}
