// Stand-in for the host program's plug-in utilities (settings and logger), which the host hands
// to the plug-in; the host itself is not part of this project.
using System;

namespace PriraTor.PluginUtils.Common
{
    /// <summary>
    /// The host's plug-in settings; the connector only hands them on.
    /// </summary>
    public class PluginSettings
    {
    }

    /// <summary>
    /// Writes one console line a call, with its level. Messages carry schema XML with braces, so
    /// they are formatted only when arguments are given.
    /// </summary>
    public class PluginLogger
    {
        public void LogInfoDetail(string message, params object[] args) { Write("INFO-DETAIL", message, args); }
        public void LogInfoNormal(string message, params object[] args) { Write("INFO", message, args); }
        public void LogWarnNormal(string message, params object[] args) { Write("WARN", message, args); }
        public void LogWarnSevere(string message, params object[] args) { Write("WARN-SEVERE", message, args); }
        public void LogUserErrorMessage(string message, params object[] args) { Write("USER-ERROR", message, args); }
        public void LogException(Exception ex) { Write("EXCEPTION", ex.ToString(), null); }

        private static void Write(string level, string message, object[] args)
        {
            Console.WriteLine("[{0}] {1}", level, (args == null || args.Length == 0) ? message : string.Format(message, args));
        }
    }
}
