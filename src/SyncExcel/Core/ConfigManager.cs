/*
 * Loads settings from two key=value text files in the program's base directory into public fields,
 * then builds the shared Logger from the loaded log settings. The constructor reads
 * syncexcel.config into the named settings fields and excelfiles.config into EXCELFILES. OpenFile
 * trims each line, and ProcessLine splits it and routes it by the select flag. Read errors that
 * happen before the Logger exists go to a text file on the desktop, and later ones go to the
 * Logger. The static CopyData carries the values of an old config file into a newer template file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SyncExcel.Core
{
    public class ConfigManager
    {
        #region Variables
        public string PRODUCT_NAME = "SyncExcel";
        public string VERSION = "1.0.1";
        private string ConfigFile;
        private string ExcelFile;
        private String defaultLogFile = "SyncExcelLog.txt";
        public String DEFAULT_TIMESTAMP_FORMAT = "dd/MM/yyyy HH:mm:ss";

        // RABBIT
        public string MQ_AUTH_TYPE;
        public string MQ_USERNAME;
        public string MQ_PASSWORD;
        public string MQ_VIRTUALHOST;
        public string MQ_HOSTNAME;
        public string MQ_PORT;
        /// <summary>
        /// These defaults stay in use when syncexcel.config has no line for the key; a matching
        /// line replaces them.
        /// </summary>
        public string MQ_EXCHANGE_NAME = "ZenrorioHUBExchange";
        public string MQ_INTEGRATION_QUEUE_NAME = "ZenrorioHUB_IntegrationQueue";
        public string MQ_SYNCPROXY_QUEUE_NAME = "ZenrorioHUB_SyncProxyQueue";
        public string MQ_SYNCEXCEL_QUEUE_NAME = "ZenrorioHUB_SyncExcelQueue";
        public string MQ_LOGPULLER_QUEUE_NAME = "ZenrorioHUB_LogPullerQueue";
        public string MQ_INTEGRATION_ROUTING_KEY = "ZenrorioHUB_Integration";
        public string MQ_SYNCPROXY_ROUTING_KEY = "ZenrorioHUB_SyncProxy";
        public string MQ_SYNCEXCEL_ROUTING_KEY = "ZenrorioHUB_SyncExcel";
        public string MQ_LOGPULLER_ROUTING_KEY = "ZenrorioHUB_LogPuller";
        
        /// <summary>
        /// These are kept as raw strings. Logger parses DELETE_OLDER_THAN_DAYS only when
        /// DeleteOlder runs, and RabbitManager parses MQ_PORT only when connecting, so a bad number
        /// fails there and not while loading.
        /// </summary>
        public string DELETE_OLDER_THAN_DAYS;
        public string LOGGER_LEVEL;
        public string DELTA_TIMER_IN_MIN;
        public string LICENSE;
        public string INSTALLATION_PATH;

        public bool LICENSED;

        /// <summary>
        /// Keyed by the left side of each excelfiles.config line. A repeated key makes Add throw;
        /// OpenFile catches that, so the remaining lines of that file are not read.
        /// </summary>
        public Dictionary<String, String> EXCELFILES = new Dictionary<String, String>();

        public Logger logger;
        #endregion

        public ConfigManager()
        {
            // Built with a literal backslash, so the path has the Windows form; only DefaultLog
            // uses it.
            defaultLogFile = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + @"\" + defaultLogFile;
            INSTALLATION_PATH = AppDomain.CurrentDomain.BaseDirectory;
            ConfigFile = Path.Combine(INSTALLATION_PATH, "syncexcel.config");
            ExcelFile = Path.Combine(INSTALLATION_PATH, "excelfiles.config");

            // Both files must be read before the Logger is built, because its level and retention
            // come from fields filled here. The select flag sends the first file to the settings
            // fields and the second to the EXCELFILES map.
            OpenFile(ConfigFile, true);
            OpenFile(ExcelFile, false);

            // The folder path ends with a separator because Logger appends "log-<date>.log"
            // directly to it.
            logger = new Logger(Path.Combine(INSTALLATION_PATH, "logs") + Path.DirectorySeparatorChar, DELETE_OLDER_THAN_DAYS, VERSION, LOGGER_LEVEL);

            logger.Log("DEBUG", "ConfigManager initialized successfully");
        }

        /// <summary>
        /// A missing file or any other exception stops reading at that point. Fields already set
        /// keep their values, and the error is logged rather than thrown.
        /// </summary>
        private void OpenFile(string file, bool select)
        {
            try
            {
                string line;
                System.IO.StreamReader streamReader = new System.IO.StreamReader(file);
                line = streamReader.ReadLine();
                while (line != null)
                {
                    line = line.Trim();
                    ProcessLine(line, select);
                    line = streamReader.ReadLine();
                }

                streamReader.Close();
            }
            catch (Exception e)
            {
                // During construction logger is still null, so errors from either config file go
                // to DefaultLog.
                if (logger == null)
                {
                    DefaultLog("When opening configuration file: " + e.Message + " | " + e.StackTrace);
                }
                else
                {
                    logger.Log("ERROR", "When opening configuration file: " + e.Message + " | " + e.StackTrace);
                }
            }
        }

        private void ProcessLine(string line, bool select)
        {
            // Lines without '=' and lines starting with '#' are skipped. The line was already
            // trimmed, so indented comments are skipped too.
            if (line.Contains("=") && !line.StartsWith("#"))
            {
                // A limit of 2 splits at the first '=' only, so values may contain '='. For
                // example, "MQ_PASSWORD = a=b" gives the key "MQ_PASSWORD" and the value "a=b".
                string[] stringSeparator = line.Split(new[] { '=' }, 2);
                string leftPart = stringSeparator[0];
                string rightPart = stringSeparator[1];
                leftPart = leftPart.Trim();
                rightPart = rightPart.Trim();
                if (select)
                {
                    // Unknown keys fall through with no effect, and a key repeated later in the
                    // file overwrites the earlier value.
                    switch (leftPart)
                    {
                        case "MQ_AUTH_TYPE":
                            MQ_AUTH_TYPE = rightPart;
                            break;

                        case "MQ_USERNAME":
                            MQ_USERNAME = rightPart;
                            break;

                        case "MQ_PASSWORD":
                            MQ_PASSWORD = rightPart;
                            break;

                        case "MQ_VIRTUALHOST":
                            MQ_VIRTUALHOST = rightPart;
                            break;

                        case "MQ_HOSTNAME":
                            MQ_HOSTNAME = rightPart;
                            break;

                        case "MQ_PORT":
                            MQ_PORT = rightPart;
                            break;

                        case "MQ_EXCHANGE_NAME":
                            MQ_EXCHANGE_NAME = rightPart;
                            break;

                        case "MQ_INTEGRATION_QUEUE_NAME":
                            MQ_INTEGRATION_QUEUE_NAME = rightPart;
                            break;

                        case "MQ_SYNCPROXY_QUEUE_NAME":
                            MQ_SYNCPROXY_QUEUE_NAME = rightPart;
                            break;

                        case "MQ_SYNCEXCEL_QUEUE_NAME":
                            MQ_SYNCEXCEL_QUEUE_NAME = rightPart;
                            break;

                        case "MQ_LOGPULLER_QUEUE_NAME":
                            MQ_LOGPULLER_QUEUE_NAME = rightPart;
                            break;

                        case "MQ_INTEGRATION_ROUTING_KEY":
                            MQ_INTEGRATION_ROUTING_KEY = rightPart;
                            break;

                        case "MQ_SYNCPROXY_ROUTING_KEY":
                            MQ_SYNCPROXY_ROUTING_KEY = rightPart;
                            break;

                        case "MQ_SYNCEXCEL_ROUTING_KEY":
                            MQ_SYNCEXCEL_ROUTING_KEY = rightPart;
                            break;

                        case "MQ_LOGPULLER_ROUTING_KEY":
                            MQ_LOGPULLER_ROUTING_KEY = rightPart;
                            break;

                        case "DELETE_OLDER_THAN_DAYS":
                            DELETE_OLDER_THAN_DAYS = rightPart;
                            break;

                        case "LOGGER_LEVEL":
                            LOGGER_LEVEL = rightPart;
                            break;

                        case "DELTA_TIMER_IN_MIN":
                            DELTA_TIMER_IN_MIN = rightPart;
                            break;

                        case "LICENSE":
                            LICENSE = rightPart;
                            break;
                    }
                }
                else
                {
                    EXCELFILES.Add(leftPart, rightPart);
                }
            }
        }

        /// <summary>
        /// Returns the file's first line, or null when the file is empty, or "" when opening or
        /// reading fails. It logs through logger, so call it only after the constructor has
        /// finished.
        /// </summary>
        public String OpenFileOneLine(string file)
        {
            string line = "";
            try
            {
                System.IO.StreamReader streamReader = new System.IO.StreamReader(file);
                line = streamReader.ReadLine();

                streamReader.Close();
            }
            catch (Exception e)
            {
                logger.Log("ERROR", "When opening configuration file: " + e.Message + " | " + e.StackTrace);
            }
            return line;
        }

        private void DefaultLog(String textToLog)
        {
            // Appends to the file and creates it if it is absent; every entry is stamped and
            // tagged ERROR.
            using (StreamWriter w = new StreamWriter(defaultLogFile, true))
            {
                w.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + "[ERROR]: " + textToLog);
            }
        }

        /// <summary>
        /// Rewrites newConfigFilePath as a merge. The new file's comments, blank lines and keys are
        /// kept, and each key also found in the old file takes the old value. Keys that exist only
        /// in the old file are dropped. Example: old "LOGGER_LEVEL=DEBUG" with new "LOGGER_LEVEL =
        /// ERROR" gives "LOGGER_LEVEL = DEBUG".
        /// </summary>
        public static void CopyData(string oldConfigFilePath, string newConfigFilePath)
        {
            var oldConfigLines = File.ReadAllLines(oldConfigFilePath);
            var oldConfigDict = new Dictionary<string, string>();
            var newConfigLines = new List<string>();

            foreach (var line in oldConfigLines)
            {
                // The comment test runs on the trimmed line, so indented comments are ignored here
                // too.
                if (line.Contains("=") && !line.Trim().StartsWith("#"))
                {
                    string leftPart = null;
                    string rightPart = null;
                    string[] stringSeparator;
                    stringSeparator = line.Split(new[] { '=' }, 2);
                    leftPart = stringSeparator[0];
                    rightPart = stringSeparator[1];
                    leftPart = leftPart.Trim();
                    rightPart = rightPart.Trim();
                    // A key repeated in the old file makes Add throw, and nothing here catches it,
                    // so the new file is left unwritten.
                    oldConfigDict.Add(leftPart, rightPart);
                }
            }

            foreach (var line in File.ReadAllLines(newConfigFilePath))
            {
                // Every kept line is written back trimmed, so the template's indentation is lost.
                var newLine = line.Trim();
                if (newLine.Equals("") || newLine.StartsWith("#"))
                {
                    newConfigLines.Add(newLine);
                }
                else
                {
                    // A non-comment line without '=' becomes its own key, so it is copied
                    // unchanged unless the old file had that exact key.
                    var key = newLine.Split(new[] { '=' }, 2)[0];
                    key = key.Trim();
                    if (oldConfigDict.ContainsKey(key))
                    {
                        // Matched lines are rebuilt as "key = value", so the original spacing
                        // around '=' is normalised.
                        newConfigLines.Add(key + " = " + oldConfigDict[key]);
                    }
                    else
                    {
                        newConfigLines.Add(newLine);
                    }
                }
            }
            // The new file is overwritten only after both files have been fully read.
            File.WriteAllLines(newConfigFilePath, newConfigLines);
        }
    }
}
