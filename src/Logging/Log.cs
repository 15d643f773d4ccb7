/*
 * Forwards each message to Serilog's static logger at the matching level, prefixed with the
 * calling thread's managed ID in the form "[TI=n] ".
 */
using System;
using System.Threading;
using Serilog;

namespace VELLAREN.Core.Logging
{
    public class Log
    {
        public static void Debug(string message)
        {
            // The message is joined onto the template, so Serilog parses any braces in it as
            // property placeholders.
            Serilog.Log.Debug($"[TI={Thread.CurrentThread.ManagedThreadId}] " + message);
        }

        public static void Information(string message)
        {
            Serilog.Log.Information($"[TI={Thread.CurrentThread.ManagedThreadId}] " + message);
        }

        public static void Warning(string message)
        {
            Serilog.Log.Warning($"[TI={Thread.CurrentThread.ManagedThreadId}] " + message);
        }

        public static void Error(string message)
        {
            Serilog.Log.Error($"[TI={Thread.CurrentThread.ManagedThreadId}] " + message);
        }

        public static void Error(string message, Exception e)
        {
            // The exception goes to Serilog as its own argument, so it is attached to the event
            // rather than written into the message text.
            Serilog.Log.Error(e, $"[TI={Thread.CurrentThread.ManagedThreadId}] " + message);
        }

        public static void Fatal(string message)
        {
            Serilog.Log.Fatal($"[TI={Thread.CurrentThread.ManagedThreadId}] " + message);
        }

        public static void Verbose(string message)
        {
            Serilog.Log.Verbose($"[TI={Thread.CurrentThread.ManagedThreadId}] " + message);
        }
    }
}
