/*
 * Gives the service tests one wired-up SyncExcel service on a live RabbitMQ broker, plus a second
 * connection of their own so they can inspect queues without going through the service. The
 * constructor builds ConfigManager, RabbitManager, ExcelManager, LogPuller and the SyncExcel core,
 * sharing one ConfigManager among them. It then purges all four module queues before calling
 * ReaderSyncConfiguration. Tests publish with Send, build inputs with WriteFile, Config and
 * Column, and take the service's output with Read, Waiting and TodaysLog. Parallelization is
 * turned off for the assembly, so only one test at a time uses this broker and today's log file.
 */
using Newtonsoft.Json;
using RabbitMQ.Client;
using SyncExcel.Core;
using SyncExcel.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SynExcel.Tests
{
    /// <summary>
    /// The objects that SyncExcelService.OnStart builds after the licence check, on the real RabbitMQ,
    /// with a channel of the test's own to read the other modules' queues.
    /// </summary>
    public class Hub : IDisposable
    {
        /// <summary>
        /// Shared with the service objects below, so a test can change a setting such as LICENSED
        /// or EXCELFILES and the service sees the change on its next call.
        /// </summary>
        internal ConfigManager cm;
        internal RabbitManager rbMQ;
        internal ExcelManager em;
        internal SyncExcel.Core.SyncExcel sE;
        /// <summary>
        /// A fresh folder per Hub, removed with all its contents in Dispose.
        /// </summary>
        internal readonly string folder = NewFolder();
        private readonly IConnection connection;
        private readonly IModel channel;

        public Hub()
        {
            // The logs folder must exist before any ConfigManager or Logger writes; TodaysLog
            // reads from this same folder.
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs"));
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tmp"));
            cm = new ConfigManager();
            rbMQ = new RabbitManager(cm);
            em = new ExcelManager(cm);
            var lp = new LogPuller(cm, rbMQ);
            // The core receives the managers by ref, so it holds the same instances that this
            // fixture exposes.
            sE = new SyncExcel.Core.SyncExcel(ref cm, ref rbMQ, ref em, lp);
            // This connection and channel belong to the test only; they are used to purge, count
            // and fetch messages, never to consume as the service does.
            connection = new ConnectionFactory { HostName = cm.MQ_HOSTNAME, Port = int.Parse(cm.MQ_PORT), UserName = cm.MQ_USERNAME, Password = cm.MQ_PASSWORD }.CreateConnection();
            channel = connection.CreateModel();
            // Clearing leftovers from an earlier run before ReaderSyncConfiguration is called
            // keeps old messages out of every test's reads.
            Purge(cm.MQ_SYNCEXCEL_QUEUE_NAME, cm.MQ_SYNCPROXY_QUEUE_NAME, cm.MQ_INTEGRATION_QUEUE_NAME, cm.MQ_LOGPULLER_QUEUE_NAME);
            sE.ReaderSyncConfiguration();
        }

        internal static string NewFolder()
        {
            // The "N" format gives 32 hex digits with no hyphens, for example synexcel-3f2a… under
            // the system temp path.
            var folder = Path.Combine(Path.GetTempPath(), "synexcel-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Tests take the Length of this text before acting and Substring from it afterwards, so
        /// they see only lines written since. File.ReadAllText throws if nothing has been logged
        /// today.
        /// </summary>
        internal static string TodaysLog() =>
            File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "log-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log"));

        internal void Purge(params string[] queues)
        {
            foreach (var queue in queues)
                channel.QueuePurge(queue);
        }

        /// <summary>
        /// MessageCount reports only ready messages, so a count of zero shortly after a run means
        /// the service published nothing more.
        /// </summary>
        internal uint Waiting(string queue) => channel.MessageCount(queue);

        /// <summary>
        /// Takes messages from a queue until it has <paramref name="count"/> of them or 15 seconds have passed.
        /// </summary>
        internal List<string> Read(string queue, int count)
        {
            var messages = new List<string>();
            var deadline = DateTime.Now.AddSeconds(15);
            while (messages.Count < count && DateTime.Now < deadline)
            {
                // With autoAck true, each fetched message leaves the queue for good; a null result
                // means the queue is empty for now, so the loop waits 50 ms and tries again.
                var result = channel.BasicGet(queue, true);
                if (result == null)
                    Thread.Sleep(50);
                else
                    messages.Add(Encoding.UTF8.GetString(result.Body.ToArray()));
            }
            // On timeout the list can be shorter than count; callers that use Single() or index
            // into it then fail instead of hanging.
            return messages;
        }

        internal void Send(object message) =>
            rbMQ.Publish(JsonConvert.SerializeObject(message), cm.MQ_SYNCEXCEL_ROUTING_KEY, rbMQ.publishChannelIntegration);

        internal string WriteFile(string name, string content)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// A configuration of the hub's "Excel Sync" element that is due now, reading the file at <paramref name="path"/>.
        /// </summary>
        internal SyncConfiguration Config(int objectId, string path, params string[] tags)
        {
            // Registers the alias that the "File alias" tag names, so file11 resolves to the path,
            // for example.
            cm.EXCELFILES["file" + objectId] = path;
            // Setting "Read file only after" to the current hour and leaving "Last read at" empty
            // makes the configuration due at once; extra tags such as "Stereotype=Part" replace a
            // default of the same name.
            return new SyncConfiguration
            {
                MessageType = Message.Mode.GET_PARAMETERS_RESULT,
                Guid = "{" + objectId + "}",
                ObjectID = objectId,
                Stereotype = "Excel Sync",
                TagValues = Tags(new[] { "File alias=file" + objectId, "Sheet name=Sheet1", "First row contains headers=True",
                    "Read file only after=" + DateTime.Now.ToString("HH") + ":00", "Last read at=", "Synchronize every=1",
                    "Synchronize units=Hours", "Sync timestamp tag=", "Object Type=Class", "Stereotype=", "Main package={PKG}" }, tags),
                AttributeConnections = new List<SyncConfiguration.Connection>(),
                TagValueConnections = new List<SyncConfiguration.Connection>()
            };
        }

        /// <summary>
        /// A connection from a column to an attribute or tag value; every tag the code reads is there, empty unless given.
        /// Tags named "Source ..." go to the column's port, the others to the target's.
        /// </summary>
        internal static SyncConfiguration.Connection Column(string column, string target, params string[] tags)
        {
            // Every key the service looks up is present, so a test names only the tags it cares
            // about.
            var defaults = new[] { "Currency symbol=", "Data type=", "Date format=", "Decimal separator=", "Defines hierarchical folder at level=0",
                "Prefix=", "Suffix=", "Compare primary key with=", "Is primary key=", "Element attribute=", "Store in notes=" };
            return new SyncConfiguration.Connection
            {
                Source = new SyncConfiguration.Port { Name = column, TagValues = Tags(defaults, tags.Where(tag => tag.StartsWith("Source ")).Select(tag => tag.Substring(7)).ToArray()) },
                Target = new SyncConfiguration.Port { Name = target, TagValues = Tags(defaults, tags.Where(tag => !tag.StartsWith("Source ")).ToArray()) }
            };
        }

        private static Dictionary<string, string> Tags(string[] defaults, string[] tags) =>
            defaults.Concat(tags).Select(tag => tag.Split(new[] { '=' }, 2))
                .GroupBy(pair => pair[0]).ToDictionary(group => group.Key, group => group.Last()[1]);

        public void Dispose()
        {
            // The service connection is closed first, before the test channel and the folder go,
            // so nothing is still in flight when the files are deleted.
            rbMQ.CloseRabbitConnection();
            connection.Close();
            Directory.Delete(folder, true);
        }
    }
}
