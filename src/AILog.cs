using System;
using System.IO;
using System.Text;

namespace RalnoVio
{
    /// <summary>
    /// Appends failures to RalnoVio.log in the user's temp folder.
    /// </summary>
    internal static class AILog
    {
        private static readonly object Gate = new object();

        public static void Error(string message, Exception error)
        {
            try
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ERROR " + message
                    + (error != null ? Environment.NewLine + error : "") + Environment.NewLine;
                lock (Gate)
                    File.AppendAllText(Path.Combine(Path.GetTempPath(), "RalnoVio.log"), line, new UTF8Encoding(false));
            }
            catch (Exception)
            {
                // Logging never breaks the plug-in.
            }
        }
    }
}
