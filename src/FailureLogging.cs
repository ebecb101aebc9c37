using System.IO;

namespace OBLAREN
{
    /// <summary>
    /// Appends failure texts, which already carry their time and line end, to FailureLog.txt in
    /// the working directory.
    /// </summary>
    static class FailureLogging
    {
        const string LogFile = "FailureLog.txt";

        public static void Log(string text)
        {
            File.AppendAllText(LogFile, text);
        }
    }
}
