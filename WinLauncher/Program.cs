/*
 * Entry point that runs MainForm in a single-threaded apartment message loop.
 */
using System;
using System.Windows.Forms;

namespace WinLauncher
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}
