/*
 * Entry point. It sets up file logging when the setting is on, loads game data from the registry,
 * then runs the window on this STA thread until the window closes, and finally flushes the log.
 */
using System;
using System.IO;
using System.Windows.Forms;
using JaldeNia;
using Serilog;

namespace launcher
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // Checked before anything logs, so LoadFromRegistry's output reaches the file.
            // Changing the setting takes effect at the next start.
            if (Settings.Instance().IsEnabledLogs)
            {
                Log.Logger = new LoggerConfiguration().MinimumLevel.Debug()
                    .WriteTo.File(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "launcher.log"))
                    .CreateLogger();
            }
            Games.LoadFromRegistry();
            Application.EnableVisualStyles();
            Application.Run(new Form1());
            // Application.Run blocks until the window closes. Flushing afterwards writes any
            // buffered log events.
            Log.CloseAndFlush();
        }
    }
}
