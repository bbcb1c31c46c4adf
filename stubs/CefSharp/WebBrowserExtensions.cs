// Stand-in for CefSharp's script call: the script the page would run is written to standard output.
using System;
using CefSharp.WinForms;

namespace CefSharp
{
    public static class WebBrowserExtensions
    {
        public static void ExecuteScriptAsync(this ChromiumWebBrowser browser, string script)
        {
            Console.WriteLine("script " + script);
        }
    }
}
