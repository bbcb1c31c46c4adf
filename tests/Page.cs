using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using JaldeNia;
using Xunit;

namespace launcher.Tests
{
    /// <summary>
    /// The page as the tests see it: one Form1, its bound object called through the browser
    /// stand-in, and the lines it writes to standard output collected.
    /// </summary>
    public static class Page
    {
        private static readonly LineCollector output = new LineCollector();

        static Page()
        {
            Console.SetOut(output);
            new Form1();
        }

        /// <summary>One call of the page, written as the page writes it: method ["json", "args"].</summary>
        public static string Call(string line)
        {
            string answer = Form1.chromeBrowser.PageCall(line);
            Assert.StartsWith("return ", answer);
            return answer.Substring("return ".Length);
        }

        public static void Run(string line)
        {
            Assert.Equal("called " + line.Split(' ')[0], Form1.chromeBrowser.PageCall(line));
        }

        /// <summary>Waits for the script that calls the named function and returns its argument text.</summary>
        public static string Script(string function, int seconds = 20)
        {
            DateTime until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                string line = output.Take(l => l.StartsWith("script " + function + "("));
                if (line != null) return line.Substring(("script " + function + "(").Length).TrimEnd(')');
                Thread.Sleep(20);
            }
            throw new TimeoutException("no script " + function);
        }

        /// <summary>How many scripts calling the named function have come and not been read yet.</summary>
        public static int Count(string function)
        {
            return output.Count(l => l.StartsWith("script " + function + "("));
        }

        /// <summary>The argument of the callback, read back from the JavaScript string literal it was sent as.</summary>
        public static string Answer(string function, int seconds = 20)
        {
            string literal = Script(function, seconds);
            StringBuilder text = new StringBuilder();
            for (int i = 1; i < literal.Length - 1; i++)
            {
                char c = literal[i];
                if (c == '\\')
                {
                    c = literal[++i];
                    if (c == 'u') { c = (char)Convert.ToInt32(literal.Substring(i + 1, 4), 16); i += 4; }
                    else if (c == 'n') c = '\n';
                    else if (c == 'r') c = '\r';
                    else if (c == 't') c = '\t';
                }
                text.Append(c);
            }
            return text.ToString();
        }

        private class LineCollector : TextWriter
        {
            private readonly List<string> lines = new List<string>();
            private readonly StringBuilder current = new StringBuilder();
            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char value)
            {
                lock (lines)
                {
                    if (value == '\n') { lines.Add(current.ToString().TrimEnd('\r')); current.Clear(); }
                    else current.Append(value);
                }
            }

            public int Count(Func<string, bool> match)
            {
                lock (lines) return lines.Count(match);
            }

            public string Take(Func<string, bool> match)
            {
                lock (lines)
                {
                    string line = lines.FirstOrDefault(match);
                    if (line != null) lines.Remove(line);
                    return line;
                }
            }
        }
    }
}
