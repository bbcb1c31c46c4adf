/*
 * Thin wrappers over Serilog's static Log. Until Program installs a file logger, Serilog's default
 * logger discards every event.
 */
using System;
using System.Linq;
using System.Reflection;
using Serilog;

namespace JaldeNia
{
    /// <summary>
    /// Writes through Serilog's static Log, which Program points at a file when logs are enabled.
    /// </summary>
    public static class Logger
    {
        public static void Method(MethodBase method, params object[] args)
        {
            // Produces text such as ListMAccounts.Remove(hero). Null arguments print as "null",
            // and a null method prints just ".".
            Log.Debug("{Method}({Args})", method?.DeclaringType?.Name + "." + method?.Name, string.Join(", ", args.Select(a => a ?? "null")));
        }

        public static void Exception(MethodBase method, Exception exception, params object[] args)
        {
            // Same format as Method, with the exception attached to an Error event.
            Log.Error(exception, "{Method}({Args})", method?.DeclaringType?.Name + "." + method?.Name, string.Join(", ", args.Select(a => a ?? "null")));
        }

        public static void Debug(string message)
        {
            Log.Debug(message);
        }

        public static void Error(string message)
        {
            Log.Error(message);
        }
    }
}
