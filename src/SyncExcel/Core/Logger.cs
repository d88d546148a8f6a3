/*
 * Appends timestamped, version-tagged lines to one log file per day in the given folder, filtered
 * by a configured level. It can also delete old files from that folder. The constructor stores its
 * settings and writes a warning line when the level is not ERROR, INFO, DEBUG or OFF.
 */
using System;
using System.IO;

namespace SyncExcel.Core
{
    public class Logger
    {
        private string logFolder;
        private string DELETE_OLDER_THAN_DAYS;
        private string VERSION;
        private string LOGGER_LEVEL;

        public Logger(string logFolder, string DELETE_OLDER_THAN_DAYS, string VERSION, string LOGGER_LEVEL)
        {
            this.logFolder = logFolder;
            this.DELETE_OLDER_THAN_DAYS = DELETE_OLDER_THAN_DAYS;
            this.VERSION = VERSION;
            this.LOGGER_LEVEL = LOGGER_LEVEL;
            MessageLoggerlevel();
        }

        public void Log(String logType, String textToLog, int counter = 0)
        {
            try
            {
                String FILEPATH = logFolder + "log-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
                // && binds tighter than ||, so level ERROR writes only ERROR entries, INFO writes
                // ERROR and INFO, and DEBUG writes every type. OFF, null or any other level writes
                // nothing.
                if ((LOGGER_LEVEL == "ERROR" && logType == "ERROR") || LOGGER_LEVEL == "INFO" && (logType == "ERROR" || logType == "INFO") || LOGGER_LEVEL == "DEBUG")
                {
                    using (StreamWriter w = new StreamWriter(FILEPATH, true))
                    {
                        w.WriteLine("V." + VERSION +" "+ DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + "[" + logType + "]: " + textToLog);
                        w.Close();
                    }
                }
            }
            catch (IOException)
            {
                // An IOException, such as a file held by another writer, is retried at once, up to
                // 10 more times (11 attempts in all). After that the entry is dropped; other
                // exception types are not caught.
                if (counter < 10)
                {
                    Log(logType, textToLog, counter + 1);
                }
            }
        }

        public void DeleteOlder()
        {
            foreach (String FILEPATH in Directory.GetFiles(logFolder))
            {
                FileInfo fileInfo = new FileInfo(FILEPATH);
                // Compares each file's creation time: the value "7" deletes files created more
                // than seven days ago. A null or non-numeric setting makes int.Parse throw out of
                // this method.
                if (fileInfo.CreationTime < DateTime.Now.AddDays(-int.Parse(this.DELETE_OLDER_THAN_DAYS)))
                {
                    fileInfo.Delete();
                }
            }
        }

        private void MessageLoggerlevel()
        {
            string FILEPATH = logFolder + "log-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
            // A missing LOGGER_LEVEL, which is null, also counts as invalid and triggers the
            // warning.
            if (this.LOGGER_LEVEL != "ERROR" && this.LOGGER_LEVEL != "INFO" && this.LOGGER_LEVEL != "DEBUG" && this.LOGGER_LEVEL != "OFF")
            {
                using (StreamWriter w = new StreamWriter(FILEPATH, true))
                {
                    w.WriteLine("V." + VERSION + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + " [ERROR]: The attribute \"LOGGER_LEVEL\" in the .config is not valid");
                    w.Close();
                }
            }
        }
    }
}
