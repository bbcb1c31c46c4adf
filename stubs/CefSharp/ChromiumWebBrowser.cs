// Stand-in for CefSharp's WinForms browser control (Chromium can't run here). It renders nothing:
// each page load is written to standard output, and each line of standard input is one call of
// the page into the bound object, written `method ["json", "arguments"]`.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control
    {
        private object boundObject;

        public ChromiumWebBrowser(string address)
        {
            Load(address);
        }

        public void Load(string url)
        {
            Console.WriteLine("load " + url);
        }

        public void RegisterJsObject(string name, object objectToBind)
        {
            boundObject = objectToBind;
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    if (line.Trim() != "") Console.WriteLine(PageCall(line));
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Runs one call of the page and returns the line written for it.</summary>
        public string PageCall(string line)
        {
            try
            {
                string[] parts = line.Trim().Split(new[] { ' ' }, 2);
                JArray args = parts.Length > 1 ? JArray.Parse(parts[1]) : new JArray();
                MethodInfo method = boundObject.GetType().GetMethods().First(m => m.Name == parts[0]
                    && m.GetParameters().Length >= args.Count
                    && m.GetParameters().Skip(args.Count).All(p => p.IsOptional));
                object[] values = method.GetParameters()
                    .Select((p, i) => i < args.Count ? args[i].ToObject(p.ParameterType) : p.DefaultValue).ToArray();
                object result = method.Invoke(boundObject, values);
                if (method.ReturnType == typeof(void)) return "called " + parts[0];
                return "return " + (result as string ?? JsonConvert.SerializeObject(result));
            }
            catch (Exception e)
            {
                return "error " + (e.InnerException ?? e).Message;
            }
        }
    }
}
