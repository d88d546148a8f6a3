/*
 * Packs the installation's logs folder into a zip under tmp, hex-encodes the zip's bytes and
 * publishes them as JSON on the log-puller routing key, together with the product name and object
 * ID. LogPullerModuleMain drives the flow and calls ZipPreparationDB to build the archive. Both
 * methods use the shared ConfigManager for paths and logging. Publishing goes through the injected
 * RabbitManager's log-puller channel.
 */
using System;
using System.Linq;
using SyncExcel.Model;
using Newtonsoft.Json;
using System.IO.Compression;
using System.IO;

namespace SyncExcel.Core
{
    class LogPuller
    {
        ConfigManager cm;
        RabbitManager rbMq;

        public LogPuller(ConfigManager cm, RabbitManager rbMq)
        {
            this.cm = cm;
            this.rbMq = rbMq;
        }
        public void LogPullerModuleMain(Model.SyncParameters modelElement)
        {
            cm.logger.Log("DEBUG", "Start LogPullerModuleMain", 0);

            string ModuleName = modelElement.ProductName;
            int ElementObjId = modelElement.ObjectID;
            // The zip name comes from the product name, so "Excel" gives "ExcelLogs.zip" and each
            // product overwrites only its own archive.
            string ZipFileName = ModuleName + "Logs.zip";

            var startPath = Path.Combine(cm.INSTALLATION_PATH, "logs");
            var zipPath = Path.Combine(cm.INSTALLATION_PATH, "tmp", ZipFileName);

            // BitConverter produces text like "1F-8B-08"; removing the dashes leaves two uppercase
            // hex digits per byte, so the string is twice the zip's byte length.
            var binContent = BitConverter.ToString(ZipPreparationDB(startPath, zipPath)).Replace("-", "");

            var jsonData = JsonConvert.SerializeObject(new LogPullerModel()
            {
                ElementObjID = ElementObjId,
                ModuleName = ModuleName,
                BinContent = binContent
            });

            rbMq.Publish(jsonData, cm.MQ_LOGPULLER_ROUTING_KEY, rbMq.publishChannelLogPuller);

            cm.logger.Log("INFO", "SendToRabbitSyncParameter - syncParameter with stereotype: " + modelElement.Stereotype + " was sent to Rabbit", 0);
        }

        private byte[] ZipPreparationDB(string startPath, string zipPath)
        {
            cm.logger.Log("DEBUG", "Start ZipPreparationDB", 0);
            try
            {
                // CreateFromDirectory throws when the destination already exists, so a zip left by
                // an earlier run is removed first.
                if (File.Exists(zipPath))
                {
                    File.Delete(zipPath);
                    cm.logger.Log("INFO", " Delete zip file from tmp", 0);
                }
                ZipFile.CreateFromDirectory(startPath, zipPath);
                cm.logger.Log("INFO", " New Zip file created in tmp", 0);
                return File.ReadAllBytes(zipPath);
            }
            catch (Exception e)
            {
                cm.logger.Log("ERROR", "Exception-ZipPreparationDB: " + e.Message + " | " + e.StackTrace +
                    " [ " + e.GetType().ToString() + "]", 0);
                // On any failure the caller receives null instead of the archive bytes.
                return null;
            }

        }
    }
}
