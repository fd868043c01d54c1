/*
 * Returns the text of the application's log file from the application base directory, either just
 * log.txt or log.txt together with its numbered files. GetLog chooses the mode and builds the
 * names, and GetServiceLog reads each file whole. Any exception is logged and then rethrown to the
 * caller.
 */
using log4net;
using System;
using System.Text;
using System.IO;
using System.Reflection;

namespace CommModHelpers
{
    public class PackageLog
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static string GetLog(bool getAll)
        {
            StringBuilder sblog = new StringBuilder();
            FileInfo info = null;

            string baseName = "log.txt";
            string logFilePath = AppDomain.CurrentDomain.BaseDirectory;

            try
            {
                if (!getAll)
                {
                    info = new FileInfo(Path.Combine(logFilePath, baseName));
                    // In single-file mode a missing log.txt surfaces as a FileNotFoundException
                    // from GetServiceLog.
                    return GetServiceLog(info.FullName);
                }

                int count = 0;

                // Probes log.txt, log.txt.1, log.txt.2 and so on, stopping at the first missing
                // name, so a gap hides any later files and a missing log.txt yields an empty
                // string.
                while (true)
                {
                    if (count == 0)
                    {
                        info = new FileInfo(Path.Combine(logFilePath, baseName));
                    }
                    else
                    {
                        info = new FileInfo(Path.Combine(logFilePath, baseName + "." + count));
                    }

                    if (!info.Exists)
                    {
                        break;
                    }

                    // Each block is inserted at the front, so with log.txt and log.txt.1 the
                    // result is banner LOG 1, its text, then banner LOG 0 and log.txt's text.
                    sblog.Insert(0, GetServiceLog(info.FullName));
                    sblog.Insert(0, "******************************** ******************************************\n");
                    sblog.Insert(0, string.Format("********************************LOG {0}***********************************", count));
                    sblog.Insert(0, "******************************** ******************************************");

                    count++;
                }

                return sblog.ToString();
            }
            catch (Exception ex)
            {
                if (log.IsErrorEnabled) { log.Error("Throwing exception: ", ex); }
                // A bare throw keeps the original stack trace.
                throw;
            }
        }

        private static string GetServiceLog(string logfile)
        {
            FileInfo oLogFile = new FileInfo(logfile);
            if (!oLogFile.Exists)
            {
                throw new FileNotFoundException(logfile);
            }

            string logText = string.Empty;

            using (StreamReader reader = new StreamReader(oLogFile.FullName, Encoding.Default))
            {
                logText = reader.ReadToEnd();

                reader.Close();
            }

            return logText;
        }
    }
}
