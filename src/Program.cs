/*
 * Sets TLS 1.2 for ServicePointManager-based web requests, enables visual styles, and runs
 * MainForm on an STA thread until it closes.
 */
using System;
using System.Net;
using System.Windows.Forms;

namespace OBVAVAN.Installer
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(true);
            Application.Run(new MainForm());
        }
    }
}
