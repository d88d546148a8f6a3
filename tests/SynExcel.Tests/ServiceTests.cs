/*
 * Tests the parts that run without the broker: ConfigManager reading the shipped syncexcel.config,
 * the licence check when no key is present, embedded defaults matching the shipped files, Logger
 * level filtering and log cleanup, and ProjectInstaller moving settings in and out. Some tests
 * rewrite or read files in the output folder and today's log, which is safe only because
 * parallelization is turned off for the assembly. The installer test calls InstallUtil.Run
 * directly on a fake layout.
 */
using SyncExcel;
using SyncExcel.Core;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SynExcel.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartReadsTheShippedSettingsAndStopsAtTheLicenceWithoutAKey()
        {
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs"));
            var settings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "syncexcel.config");
            var shipped = File.ReadAllText(settings);
            // An unparsable line is put in front of the settings to show ConfigManager skips it
            // rather than failing.
            File.WriteAllText(settings, "NOT A SETTING\n" + shipped);
            ConfigManager cm;
            try
            {
                cm = new ConfigManager();
            }
            finally
            {
                // The shipped file is restored even if the constructor throws, so later tests and
                // the Hub fixture read it unchanged.
                File.WriteAllText(settings, shipped);
            }
            // The shipped defaults include an empty LICENSE, which the licence check below
            // rejects.
            Assert.Equal(new[] { "LOCAL", "guest", "guest", "/", "localhost", "5672", "DEBUG", "30", "5", "" },
                new[] { cm.MQ_AUTH_TYPE, cm.MQ_USERNAME, cm.MQ_PASSWORD, cm.MQ_VIRTUALHOST, cm.MQ_HOSTNAME, cm.MQ_PORT, cm.LOGGER_LEVEL, cm.DELETE_OLDER_THAN_DAYS, cm.DELTA_TIMER_IN_MIN, cm.LICENSE });
            Assert.Empty(cm.EXCELFILES);
            var logged = Hub.TodaysLog().Length;

            // With no key, ValidateLicense throws, leaves LICENSED false and logs the name of the
            // missing key file.
            var lc = new SyncExcel.Licensing.Licensing(ref cm);
            Assert.ThrowsAny<Exception>(() => lc.ValidateLicense());
            Assert.False(cm.LICENSED);
            Assert.Contains("EXCELSYNC.key", Hub.TodaysLog().Substring(logged));
        }

        [Fact]
        public void TheDefaultSettingsAreResources()
        {
            // The embedded defaults must match the shipped files exactly, character for character.
            Assert.Equal(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "syncexcel.config")), Properties.Resources.syncexcel);
            Assert.Equal(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "excelfiles.config")), Properties.Resources.excelfiles);
        }

        [Fact]
        public void LoggerWritesOnlyTheLinesOfItsLevel()
        {
            var folder = Hub.NewFolder() + Path.DirectorySeparatorChar;
            // The second argument appears in each line as the "V.9 " prefix; the last argument is
            // the level.
            var error = new Logger(folder, "30", "9", "ERROR");
            error.Log("INFO", "info to an error logger");
            error.Log("ERROR", "error to an error logger");
            var info = new Logger(folder, "30", "9", "INFO");
            info.Log("DEBUG", "debug to an info logger");
            info.Log("INFO", "info to an info logger");
            // An OFF logger writes nothing, not even errors.
            new Logger(folder, "30", "9", "OFF").Log("ERROR", "error to an off logger");
            // An unknown level writes an ERROR line about LOGGER_LEVEL while the logger is being
            // constructed; it is the third line of the file.
            new Logger(folder, "30", "9", "LOUD");

            // All four loggers append to one dated file in the same folder, so the three lines
            // appear in the order they were written.
            var lines = File.ReadAllLines(folder + "log-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            Assert.Equal(3, lines.Length);
            Assert.EndsWith("[ERROR]: error to an error logger", lines[0]);
            Assert.EndsWith("[INFO]: info to an info logger", lines[1]);
            Assert.EndsWith("[ERROR]: The attribute \"LOGGER_LEVEL\" in the .config is not valid", lines[2]);
            Assert.StartsWith("V.9 ", lines[0]);
        }

        [Fact]
        public void DeleteOlderRemovesOnlyTheLogsPastTheDays()
        {
            var folder = Hub.NewFolder() + Path.DirectorySeparatorChar;
            // A limit of 2 days: the 5-day-old file goes and the 1-day-old file stays. The logger
            // is OFF, so it adds no file of its own.
            var logger = new Logger(folder, "2", "9", "OFF");
            foreach (var days in new[] { 5, 1 })
            {
                var path = folder + "log-" + days + ".log";
                File.WriteAllText(path, "");
                // Both the creation time and the write time are backdated, so the age is the same
                // whichever one DeleteOlder checks.
                File.SetCreationTime(path, DateTime.Now.AddDays(-days));
                File.SetLastWriteTime(path, DateTime.Now.AddDays(-days));
            }

            logger.DeleteOlder();

            Assert.Equal(new[] { "log-1.log" }, Directory.GetFiles(folder).Select(Path.GetFileName));
        }

        [Fact]
        public void InstallMovesTheSettingsInAndUninstallLeavesOnlyTheExe()
        {
            var root = Hub.NewFolder();
            var app = Path.Combine(root, "SyncExcel");
            Directory.CreateDirectory(app);
            var exe = Path.Combine(app, "SynExcel.exe");
            File.WriteAllText(exe, "");
            File.WriteAllText(Path.Combine(app, "SynExcel.pdb"), "");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "syncexcel.config"), Path.Combine(app, "syncexcel.config"));
            // The old settings keep a custom hostname, a comment, a blank line, an unparsable line
            // and a key the shipped file does not have.
            File.WriteAllText(Path.Combine(root, "syncexcel.config"), "MQ_HOSTNAME = hub.local\n  # old comment\n   \nNOT A SETTING\nOLD_KEY = 1\n");
            File.WriteAllText(Path.Combine(root, "excelfiles.config"), "parts = /data/parts.csv\n");

            // Run only uses the path as a context parameter and does not load it, so an empty exe
            // file is enough.
            InstallUtil.InstallUtil.Run(new ProjectInstaller(), exe, false);

            Assert.True(Directory.Exists(Path.Combine(app, "logs")) && Directory.Exists(Path.Combine(app, "tmp")));
            // Both settings files have left the parent folder, which now holds only the
            // application folder.
            Assert.Equal(new[] { app }, Directory.GetFileSystemEntries(root));
            var merged = File.ReadAllLines(Path.Combine(app, "syncexcel.config"));
            // Merging keeps the old value for keys the shipped file also has, takes shipped values
            // for the rest, keeps comments and drops unknown keys such as OLD_KEY.
            Assert.Contains("MQ_HOSTNAME = hub.local", merged);
            Assert.Contains("MQ_PORT = 5672", merged);
            Assert.Contains(merged, line => line.StartsWith("#"));
            Assert.DoesNotContain(merged, line => line.StartsWith("OLD_KEY"));
            Assert.Equal("parts = /data/parts.csv\n", File.ReadAllText(Path.Combine(app, "excelfiles.config")));

            InstallUtil.InstallUtil.Run(new ProjectInstaller(), exe, true);

            // Uninstalling moves the merged settings and the Excel file map back up to the parent
            // folder unchanged.
            Assert.Equal(merged, File.ReadAllLines(Path.Combine(root, "syncexcel.config")));
            Assert.True(File.Exists(Path.Combine(root, "excelfiles.config")));
            // Besides the settings, the pdb and the logs and tmp folders are removed; only the exe
            // remains.
            Assert.Equal(new[] { exe }, Directory.GetFileSystemEntries(app));
            Directory.Delete(root, true);
        }
    }
}
