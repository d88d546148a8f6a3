/*
 * Windows service host that builds the shared ConfigManager, licensing, RabbitMQ, Excel,
 * log-puller and sync objects at start and then drives them with four timers. The main timer runs
 * a sync pass and re-arms itself for the next scheduled minute. A daily timer prunes old logs, a
 * three-hour timer reloads configuration values into the shared ConfigManager, and a licensing
 * timer re-validates the key. Each handler stops its timer during the work and restarts it
 * afterwards, so each interval counts from the end of the previous pass. OnStop closes the
 * RabbitMQ connection and halts every timer.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Timers;
using System.Management;
using SyncExcel.Core;

namespace SyncExcel
{
    public class SyncExcelService : ServiceBase
    { 
        private ExcelManager em;
        private Core.SyncExcel sE;
        private RabbitManager rbMQ;
        private Licensing.Licensing lc;
        private ConfigManager cm;
        private LogPuller lp = null;
        private System.Timers.Timer timerMain, timerLogs, timerConfigManager, timerLicensing;
        private System.ComponentModel.IContainer components = null;

        public SyncExcelService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs the same startup path without the service control manager, for example under a
        /// debugger.
        /// </summary>
        public void OnDebug() => OnStart(null);

        private void TimerMain(object sender, ElapsedEventArgs a)
        {
            cm.logger.Log("INFO", "TimerDatabaseElapsed:start", 0);
            timerMain.Stop();
            sE.GetElementsToSync();
            // The interval is recomputed on every pass because TimeExec measures from the current
            // time, which keeps runs aligned to the configured minute instead of drifting by the
            // length of each sync.
            timerMain.Interval = TimeExec();
            timerMain.Start();
        }

        private void TimerManagerElapsed(object sender, ElapsedEventArgs a)
        {
            cm.logger.Log("INFO", "TimerMain:start", 0);
            timerConfigManager.Stop();
            // A new ConfigManager rereads the settings, and its values are copied field by field
            // into the existing instance because the other components were constructed with that
            // instance.
            ConfigManager newConfig = new ConfigManager();
            
            //refresh config variables
            cm.MQ_AUTH_TYPE = newConfig.MQ_AUTH_TYPE;
            cm.MQ_USERNAME = newConfig.MQ_USERNAME;
            cm.MQ_PASSWORD = newConfig.MQ_PASSWORD;
            cm.MQ_VIRTUALHOST = newConfig.MQ_VIRTUALHOST;
            cm.MQ_HOSTNAME = newConfig.MQ_HOSTNAME;
            cm.MQ_PORT = newConfig.MQ_PORT;
            cm.MQ_EXCHANGE_NAME = newConfig.MQ_EXCHANGE_NAME;
            cm.MQ_INTEGRATION_QUEUE_NAME = newConfig.MQ_INTEGRATION_QUEUE_NAME;
            cm.MQ_SYNCPROXY_QUEUE_NAME = newConfig.MQ_SYNCPROXY_QUEUE_NAME;
            cm.MQ_SYNCEXCEL_QUEUE_NAME = newConfig.MQ_SYNCEXCEL_QUEUE_NAME;
            cm.MQ_LOGPULLER_QUEUE_NAME = newConfig.MQ_LOGPULLER_QUEUE_NAME;
            cm.MQ_INTEGRATION_ROUTING_KEY = newConfig.MQ_INTEGRATION_ROUTING_KEY;
            cm.MQ_SYNCPROXY_ROUTING_KEY = newConfig.MQ_SYNCPROXY_ROUTING_KEY;
            cm.MQ_SYNCEXCEL_ROUTING_KEY = newConfig.MQ_SYNCEXCEL_ROUTING_KEY;
            cm.MQ_LOGPULLER_ROUTING_KEY = newConfig.MQ_LOGPULLER_ROUTING_KEY;
            cm.DELETE_OLDER_THAN_DAYS = newConfig.DELETE_OLDER_THAN_DAYS;
            cm.LOGGER_LEVEL = newConfig.LOGGER_LEVEL;
            cm.DELTA_TIMER_IN_MIN = newConfig.DELTA_TIMER_IN_MIN;
            cm.LICENSE = newConfig.LICENSE;

            timerConfigManager.Start();
        }

        private void TimerLogElapsed(object sender, ElapsedEventArgs e)
        {
            cm.logger.Log("INFO", "Timer Log Elapsed", 0);
            timerLogs.Stop();
            try
            {
                // A failure while deleting is logged and swallowed, so the daily timer is still
                // restarted.
                cm.logger.DeleteOlder();
            }
            catch (Exception ex)
            {
                cm.logger.Log("ERROR", "When log timer elapsed: " + ex.Message + " | " + ex.StackTrace, 0);
            }
            timerLogs.Start();
        }

        private void TimerLicensingElapsed(object sender, ElapsedEventArgs a)
        {
            cm.logger.Log("INFO", "TimerLicensingElapsed:start", 0);
            timerLicensing.Stop();
            lc.ValidateLicense();
            timerLicensing.Start();
        }

        protected override void OnStart(string[] args)
        {
            cm = new ConfigManager();
            cm.logger.Log("INFO", "OnStart Service loading the configuration", 0);
            cm.logger.Log("INFO", "ConfigManager Singleton created", 0);
            lc = new Licensing.Licensing(ref cm);
            cm.logger.Log("INFO", "Licensing Singleton created", 0);
            // Validation runs before the other components are built, so LICENSED is already set
            // when the check at the end of OnStart reads it.
            lc.ValidateLicense();
            rbMQ = new RabbitManager(cm);
            cm.logger.Log("INFO", "RabbitManager Singleton created", 0);
            em = new ExcelManager(cm);
            cm.logger.Log("INFO", "ExcelManager Singleton created", 0);
            lp = new LogPuller(cm, rbMQ);
            cm.logger.Log("INFO", "logPuller Singleton created", 0);
            // Every component receives the same ConfigManager instance, which is why the config
            // timer updates cm in place.
            sE = new Core.SyncExcel(ref cm, ref rbMQ,ref em,lp);
            cm.logger.Log("INFO", "SyncExcel Singleton created", 0);

            //timerLogs -> delete all logs older than X days
            timerLogs = new System.Timers.Timer(TimeSpan.FromHours(24).TotalMilliseconds);
            timerLogs.Elapsed += new ElapsedEventHandler(TimerLogElapsed);
            timerLogs.Start();
            //config manager -->180 min
            timerConfigManager = new System.Timers.Timer(TimeSpan.FromMinutes(180).TotalMilliseconds);
            timerConfigManager.Elapsed += new ElapsedEventHandler(TimerManagerElapsed);
            timerConfigManager.Start();

            // The license is re-checked every 397 minutes, independently of the sync schedule.
            timerLicensing = new System.Timers.Timer(TimeSpan.FromMinutes(397).TotalMilliseconds);
            timerLicensing.Elapsed += new ElapsedEventHandler(TimerLicensingElapsed);
            timerLicensing.Start();

            //timer main
            timerMain = new System.Timers.Timer(TimeExec());
            timerMain.Elapsed += new ElapsedEventHandler(TimerMain);
            timerMain.Start();

            // The sync configuration is read once here, after all timers have been started.
            sE.ReaderSyncConfiguration();

            if (cm.LICENSED == true)
                cm.logger.Log("INFO", "Set new timer. Wait to Sync", 0);
            else
                cm.logger.Log("ERROR", "Your ONLINE_KEY is not valid. Please get a valid ONLINE_KEY at https://licencias.melrevan.example", 0);

        }

        /// <summary>
        /// It calculated time until sync the data.
        /// </summary>
        /// <returns>the time in milliseconds</returns>
        private double TimeExec()
        {
            cm.logger.Log("DEBUG", "start TimeExec", 0);
            var dt = DateTime.Now;
            var sync = dt.AddHours(1);
            // With DELTA_TIMER_IN_MIN "15" at 10:40:00, the target is 10:15:10 plus one hour,
            // which is 11:15:10, so the wait is 35 min 10 s. At 10:05:00 the target is also
            // 11:15:10, a wait of 70 min 10 s. The value must parse as an int from 0 to 59,
            // otherwise int.Parse or the DateTime constructor throws. When the setting is empty,
            // the wait is simply one hour.
            if (!string.IsNullOrEmpty(cm.DELTA_TIMER_IN_MIN))
                sync = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, int.Parse(cm.DELTA_TIMER_IN_MIN), 10).AddHours(1);
            else
                cm.logger.Log("ERROR", "TimeExec: DELTA_TIMER_IN_MIN value is empty in .config file setup", 0);

            var ct = sync.Subtract(dt).TotalMilliseconds;
            cm.logger.Log("INFO", "TimeExec: current datetime;" + dt.ToString() + ". Next hour to sync: " + sync.ToString(), 0);
            return ct;
        }

        protected override void OnStop()
        {
            rbMQ.CloseRabbitConnection();
            timerMain.Stop();
            timerLogs.Stop();
            timerConfigManager.Stop();
            timerLicensing.Stop();
            cm.logger.Log("DEBUG", "Timer stopped", 0);
            cm.logger.Log("INFO", "Service Stopped", 0);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
