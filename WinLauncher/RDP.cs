/*
 * Opens a full-screen Remote Desktop session using an ActiveX client hosted in a hidden form,
 * taking "user", "server", "domain" and "passwd" from the given dictionary. Start runs Connect and
 * a message loop on a background STA thread, and a disconnect exits the application.
 */
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading;
using AxMSTSCLib;

namespace WinLauncher
{
	/**
	 * Launcher for Remote Desktop Protocol MSTSCLib
	*/
	public class RDP
	{
		protected readonly Dictionary<string,string> Params;
		protected Form Window;

		public RDP (Dictionary<string,string> pms)
		{
			Params = pms;
		}

		public void	Connect ()
		{
			AxMsRdpClient5 rdp = new AxMsRdpClient5();
			Form w = new Form();
			w.Controls.Add (rdp);
			// Showing and then hiding the form creates it and its hosted control while keeping the
			// window invisible.
			w.Show ();
			w.Hide ();
			rdp.ColorDepth = 32;
			rdp.FullScreen = true;
			rdp.Size = SystemInformation.VirtualScreen.Size;
			rdp.UserName = Params ["user"];
			rdp.Server = Params ["server"];
			rdp.Domain = Params ["domain"];
			rdp.AdvancedSettings2.ClearTextPassword = Params ["passwd"];
			rdp.AdvancedSettings6.AudioRedirectionMode = 0; // play here
			rdp.AdvancedSettings6.RedirectClipboard = false;
			rdp.OnDisconnected += (sender, e) =>
			{
				Application.Exit();				
			};			
			rdp.Connect();			
		}


		public void Start ()
		{
			Thread thr = new Thread(() => 
			{
				Connect();
		    	Application.Run();
			});
			// ActiveX controls need a single-threaded apartment.
			thr.SetApartmentState (ApartmentState.STA);
	        thr.IsBackground = true;
			thr.Start ();
		}
		
	}
}
