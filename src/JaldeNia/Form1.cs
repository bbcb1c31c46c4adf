using System;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using CefSharp.WinForms;

namespace JaldeNia
{
    /// <summary>
    /// The launcher's window: the browser fills it, and the page's scripts call one
    /// CallbackObjectForJs.
    /// </summary>
    public class Form1 : Form
    {
        public static ChromiumWebBrowser chromeBrowser;
        /// <summary>The game server's id, sent to the server as sid.</summary>
        public static int global_game_server = launcher.Properties.Settings.Default.GameServer;
        public static Version current_version_launcher = Assembly.GetExecutingAssembly().GetName().Version;
        public static IPAddress ip;
        public static string daily_rewards_info = "false";

        public Form1()
        {
            Text = "launcher";
            Width = 1280;
            Height = 760;
            chromeBrowser = new ChromiumWebBrowser("localfolder://testlauncher/auth.html");
            chromeBrowser.Dock = DockStyle.Fill;
            Controls.Add(chromeBrowser);
            chromeBrowser.RegisterJsObject("cefCustomObject", new CallbackObjectForJs());
        }
    }
}
