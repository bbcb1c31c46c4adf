using System;

namespace JaldeNia
{
    /// <summary>
    /// The ini that RunGame writes to system\L2L.ini for the AutoFarm clients.
    /// </summary>
    public class L2Ini
    {
        public static string AutoFarm
        {
            get { return "[URL]\r\nServerAddr=" + new Uri(launcher.Properties.Settings.Default.ServerAddress).Host; }
        }
    }
}
