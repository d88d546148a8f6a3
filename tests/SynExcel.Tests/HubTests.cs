/*
 * Checks the service from the outside: each test publishes a message or calls the core directly,
 * then decodes the JSON the service puts on the proxy, integration or log-puller queue and
 * compares it field by field. Every test in the class shares one Hub. The constructor empties the
 * three output queues, so a message left over from one test cannot be read by the next. Several
 * tests count Waiting after a short sleep to prove the service sent nothing beyond what was read.
 */
using Newtonsoft.Json;
using OfficeOpenXml;
using SyncExcel;
using SyncExcel.Model;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace SynExcel.Tests
{
    /// <summary>
    /// xUnit creates one Hub for the whole class and disposes it after the last test.
    /// </summary>
    public class HubTests : IClassFixture<Hub>
    {
        private readonly Hub hub;

        public HubTests(Hub hub)
        {
            this.hub = hub;
            // The service's own input queue is left alone; only the queues the tests read from are
            // cleared.
            hub.Purge(hub.cm.MQ_SYNCPROXY_QUEUE_NAME, hub.cm.MQ_INTEGRATION_QUEUE_NAME, hub.cm.MQ_LOGPULLER_QUEUE_NAME);
        }

        [Fact]
        public void AsksTheHubForWorkOnlyWhenLicensed()
        {
            // Records the current log length, so the licence message is searched for only in lines
            // written after this point.
            var logged = Hub.TodaysLog().Length;
            hub.cm.LICENSED = false;
            // Unlicensed, this call should publish nothing and log the licence error instead.
            hub.sE.GetElementsToSync();
            hub.cm.LICENSED = true;
            try
            {
                hub.sE.GetElementsToSync();
            }
            finally
            {
                // Reset in finally, so an exception cannot leave the shared configuration licensed
                // for the tests that follow.
                hub.cm.LICENSED = false;
            }
            var minute = hub.cm.DELTA_TIMER_IN_MIN;
            // With the delta cleared, TimeExec has to fall back to its default, which the last
            // assertion expects to be 3,600,000 ms, one hour.
            hub.cm.DELTA_TIMER_IN_MIN = null;
            var service = new SyncExcelService();
            // The service object is built without its config; its private cm field is set through
            // reflection so that TimeExec reads the shared ConfigManager.
            typeof(SyncExcelService).GetField("cm", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, hub.cm);
            var nextAsk = (double)typeof(SyncExcelService).GetMethod("TimeExec", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
            hub.cm.DELTA_TIMER_IN_MIN = minute;

            var request = JsonConvert.DeserializeObject<SyncParameters>(hub.Read(hub.cm.MQ_SYNCPROXY_QUEUE_NAME, 1).Single());
            // After one request is read, the queue must stay empty; this shows the unlicensed call
            // added nothing.
            Thread.Sleep(300);
            Assert.Equal(0u, hub.Waiting(hub.cm.MQ_SYNCPROXY_QUEUE_NAME));
            Assert.Contains("This computer is not licensed", Hub.TodaysLog().Substring(logged));
            Assert.Equal(Message.Mode.GET_PARAMETERS, request.MessageType);
            Assert.Equal(new[] { "Is active", "True", "Excel Sync", "SyncExcel" }, new[] { request.TagName, request.TagValue, request.Stereotype, request.ProductName });
            Assert.Equal(new[] { hub.cm.MQ_SYNCEXCEL_ROUTING_KEY, hub.cm.MQ_SYNCEXCEL_QUEUE_NAME }, new[] { request.RoutingKey, request.QueueName });
            // The request asks for two port rules, columns mapped to attributes and columns mapped
            // to tag values, in that order.
            Assert.Equal(new[] { "Column>Attribute", "Column>Tag Value" }, request.PortRules.Select(rule => rule.StereotypeSource + ">" + rule.StereotypeTarget));
            Assert.Equal(TimeSpan.FromHours(1).TotalMilliseconds, nextAsk);
        }

        [Fact]
        public void SyncsEachRowOfACsvThenTellsWhenItWasRead()
        {
            // Semicolon-separated rows exercise each conversion: the currency symbol in Price, the
            // comma decimal in Weight, the ISO date in Delivered, the dotted date in Ordered and
            // the epoch value in Stamp.
            var csv = hub.WriteFile("parts.csv", "Name;Code;Price;Weight;Delivered;Region;Ordered;Stamp\nPump;P-1;$12.50;3,5;2024-03-01;North;05.03.2024;1709294400\nValve;V-2;$7.25;1,25;2024-04-15;South;06.03.2024;1709294400\n");
            var config = hub.Config(11, csv, "Sync timestamp tag=Last sync", "Stereotype=Part");
            // Level 2 here and level 1 on column F build the package path Region then Name, which
            // gives ["North","Pump"].
            config.AttributeConnections.Add(Hub.Column("A", "Name", "Element attribute=Name", "Is primary key=True", "Compare primary key with=LIKE", "Defines hierarchical folder at level=2"));
            config.AttributeConnections.Add(Hub.Column("B", "Alias", "Element attribute=Alias", "Prefix=ID-"));
            config.AttributeConnections.Add(Hub.Column("F", "Keywords", "Element attribute=Keywords", "Defines hierarchical folder at level=1"));
            // The source currency symbol "$" is removed and the target suffix appended, so
            // "$12.50" becomes "12.50 USD". The empty level overrides the default of 0.
            config.TagValueConnections.Add(Hub.Column("C", "Price", "Source Currency symbol=$", "Suffix= USD", "Defines hierarchical folder at level="));
            // The value is read as a string with ',' as the decimal separator and written with
            // '.', so "3,5" becomes "3.5".
            config.TagValueConnections.Add(Hub.Column("D", "Weight", "Source Data type=String", "Source Decimal separator=,", "Decimal separator=."));
            config.TagValueConnections.Add(Hub.Column("E", "Delivered", "Source Data type=Date", "Date format=dd/MM/yyyy"));
            // Storing in notes leaves Value empty and puts "P-1" in Notes, which the assertion
            // renders as "Code=|P-1". Marking it as a key makes Code the only tag-value key, with
            // operator "=".
            config.TagValueConnections.Add(Hub.Column("B", "Code", "Store in notes=True", "Is primary key=True"));
            config.TagValueConnections.Add(Hub.Column("G", "Ordered", "Source Data type=String", "Source Date format=dd.MM.yyyy", "Date format=yyyy-MM-dd"));
            config.TagValueConnections.Add(Hub.Column("H", "Stamp", "Source Data type=Unix timestamp", "Date format=dd/MM/yyyy"));
            // The execution time reported back is the current hour with minutes and seconds at
            // zero, for example "05/03/2024 14:00:00".
            var readAt = DateTime.Now.ToString("dd/MM/yyyy HH") + ":00:00";
            hub.Send(config);

            // The CSV holds two data rows, so two elements are expected, in file order.
            var elements = hub.Read(hub.cm.MQ_INTEGRATION_QUEUE_NAME, 2).Select(JsonConvert.DeserializeObject<Element>).ToList();
            var lastRead = JsonConvert.DeserializeObject<SyncParameters>(hub.Read(hub.cm.MQ_SYNCPROXY_QUEUE_NAME, 1).Single());

            Assert.Equal(new[] { "Pump", "Valve" }, elements.Select(element => element.Name));
            var pump = elements[0];
            Assert.Equal(new[] { "ID-P-1", "North", "Class", "Part", "{PKG}" }, new[] { pump.Alias, pump.Keywords, pump.Type, pump.Stereotype, pump.PackageGUID });
            Assert.Equal(new[] { "Name", "Alias", "Keywords" }, pump.AttributesToSync);
            Assert.True(pump.NameIsKey);
            Assert.Equal("LIKE", pump.NameKeyOperator);
            Assert.Equal(new[] { "North", "Pump" }, pump.PackageURL);
            Assert.Equal(new[] { "Price=12.50 USD", "Weight=3.5", "Delivered=01/03/2024", "Code=|P-1", "Ordered=2024-03-05", "Stamp=01/03/2024" },
                pump.TagValues.Take(6).Select(tag => tag.Tag + "=" + tag.Value + (tag.Notes == null ? "" : "|" + tag.Notes)));
            // The timestamp tag comes after the six mapped tags and carries the time of the sync,
            // checked to be less than a minute old.
            Assert.Equal("Last sync", pump.TagValues[6].Tag);
            Assert.True((DateTime.Now - DateTime.ParseExact(pump.TagValues[6].Value, "dd/MM/yyyy HH:mm:ss", null)).TotalMinutes < 1);
            Assert.Equal(new[] { "Code" }, pump.TagValuesKey);
            Assert.Equal(new[] { "=" }, pump.TagValuesKeyOperator);
            Assert.Equal(new[] { "South", "Valve" }, elements[1].PackageURL);
            // After syncing, the service tells the proxy when object 11 was read, using the "Last
            // read at" tag.
            Assert.Equal(new object[] { Message.Mode.SET_EXECUTION_TIME, 11, "Last read at", readAt },
                new object[] { lastRead.MessageType, lastRead.ObjectID, lastRead.TagName, lastRead.TagValue });
        }

        [Fact]
        public void SyncsTheNamedSheetOfAWorkbookAndListsItsColumns()
        {
            var path = Path.Combine(hub.folder, "parts.xlsx");
            // The sheet that is wanted is neither first nor last. "Other" sits in front with a
            // different value, so reading the wrong sheet would produce "Wrong".
            using (var package = new ExcelPackage(new FileInfo(path)))
            {
                package.Workbook.Worksheets.Add("Other").Cells["A1"].Value = "Wrong";
                var sheet = package.Workbook.Worksheets.Add("Data");
                sheet.Cells["A1"].Value = "Name";
                sheet.Cells["A2"].Value = "Gear";
                sheet.Cells["A3"].Value = "Shaft";
                package.Workbook.Worksheets.Add("Empty");
                package.Save();
            }
            // "Sheet name=Data" overrides the default "Sheet1".
            var config = hub.Config(12, path, "Sheet name=Data", "Sync timestamp tag=Last sync");
            config.AttributeConnections.Add(Hub.Column("A", "Name", "Element attribute=Name"));
            hub.Send(config);

            var elements = hub.Read(hub.cm.MQ_INTEGRATION_QUEUE_NAME, 2).Select(JsonConvert.DeserializeObject<Element>).ToList();
            Assert.Equal(new[] { "Gear", "Shaft" }, elements.Select(element => element.Name));
            // With only an attribute mapped, the one tag value is the sync timestamp.
            Assert.Equal("Last sync", elements[0].TagValues.Single().Tag);
            using (var package = hub.em.OpenExcelFile(path))
            {
                var data = hub.em.GetOneSheet(package, "Data");
                // Column 1 is A. With true the header row is skipped, with false the header "Name"
                // is included, and a sheet with no cells gives an empty list.
                Assert.Equal(new[] { "Gear", "Shaft" }, hub.em.GetContentFromAColumn(1, true, data));
                Assert.Equal(new[] { "Name", "Gear", "Shaft" }, hub.em.GetContentFromAColumn(1, false, data));
                Assert.Empty(hub.em.GetContentFromAColumn(1, true, hub.em.GetOneSheet(package, "Empty")));
            }
        }

        [Fact]
        public void SendsTheZippedLogsWhenAsked()
        {
            // A log-pull request from the module's own product, with an object ID the reply has to
            // echo back.
            hub.Send(new SyncParameters { MessageType = Message.Mode.GET_PARAMETERS_LOGPULLER, ObjectID = 21, ProductName = "SyncExcel" });

            var logs = JsonConvert.DeserializeObject<LogPullerModel>(hub.Read(hub.cm.MQ_LOGPULLER_QUEUE_NAME, 1).Single());
            Assert.Equal(21, logs.ElementObjID);
            Assert.Equal("SyncExcel", logs.ModuleName);
            // BinContent is a hex string with two characters per byte; for example "0AFF" gives
            // bytes 10 and 255. The decoded bytes are opened as a zip archive.
            var zip = Enumerable.Range(0, logs.BinContent.Length / 2).Select(i => Convert.ToByte(logs.BinContent.Substring(i * 2, 2), 16)).ToArray();
            using (var archive = new ZipArchive(new MemoryStream(zip)))
                Assert.Contains("log-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log", archive.Entries.Select(entry => entry.Name));
        }

        [Fact]
        public void ConfigurationsThatBreakARuleSendNothing()
        {
            // Each config except 37 and 38 breaks one rule or is not due, and none of them may
            // send anything.
            var logged = Hub.TodaysLog().Length;
            var csv = hub.WriteFile("rules.csv", "Name,Code\nPump,P-1\n");
            // An empty "Main package" tag is enough to reject the configuration.
            var emptyTag = hub.Config(31, csv, "Main package=");
            var repeatedLevel = hub.Config(32, csv);
            repeatedLevel.AttributeConnections.Add(Hub.Column("A", "Name", "Element attribute=Name", "Defines hierarchical folder at level=1"));
            repeatedLevel.AttributeConnections.Add(Hub.Column("B", "Alias", "Element attribute=Alias", "Defines hierarchical folder at level=1"));
            var repeatedAcross = hub.Config(33, csv);
            repeatedAcross.AttributeConnections.Add(Hub.Column("A", "Name", "Element attribute=Name", "Defines hierarchical folder at level=1"));
            repeatedAcross.TagValueConnections.Add(Hub.Column("B", "Code", "Defines hierarchical folder at level=1"));
            // A pipe-delimited file has no separator the service accepts; the log message asserted
            // at the end comes from this config.
            var noSeparator = hub.Config(34, hub.WriteFile("bars.csv", "Name|Code\nPump|P-1\n"));
            // The allowed hour is next hour, so reading is not yet permitted.
            var notYet = hub.Config(35, csv, "Read file only after=" + DateTime.Now.AddHours(1).ToString("HH") + ":00");
            // Already read this hour with a one-hour period, so it is not due.
            var notDue = hub.Config(36, csv, "Read file only after=00:00", "Last read at=" + DateTime.Now.ToString("dd/MM/yyyy HH") + ":00:00");
            // Read one day ago with a two-day period, so it is not due either.
            var notDueForDays = hub.Config(39, csv, "Read file only after=00:00", "Last read at=" + DateTime.Now.AddDays(-1).ToString("dd/MM/yyyy HH") + ":00:00",
                "Synchronize every=2", "Synchronize units=Days");
            // Read an hour ago with a one-hour period, so it is due.
            var due = hub.Config(37, csv, "Read file only after=00:00", "Last read at=" + DateTime.Now.AddHours(-1).ToString("dd/MM/yyyy HH") + ":00:00");
            var neverRead = hub.Config(38, csv);
            // Null tags, as opposed to empty ones, must still count as never read and as having no
            // timestamp tag.
            neverRead.TagValues["Last read at"] = null;
            neverRead.TagValues["Sync timestamp tag"] = null;
            foreach (var config in new[] { emptyTag, repeatedLevel, repeatedAcross, noSeparator, notYet, notDue, notDueForDays, due, neverRead })
            {
                // Every config gets a Name mapping, so any config that passes the checks would
                // emit one element from the single CSV row.
                config.AttributeConnections.Add(Hub.Column("A", "Name", "Element attribute=Name"));
                hub.Send(config);
            }

            var lastRead = hub.Read(hub.cm.MQ_SYNCPROXY_QUEUE_NAME, 2).Select(JsonConvert.DeserializeObject<SyncParameters>);
            // Only the due config and the never-read one report an execution time, in the order
            // they were sent.
            Assert.Equal(new[] { 37, 38 }, lastRead.Select(message => message.ObjectID));
            // The second element comes from config 38, whose null timestamp tag leaves TagValues
            // null.
            Assert.Null(JsonConvert.DeserializeObject<Element>(hub.Read(hub.cm.MQ_INTEGRATION_QUEUE_NAME, 2).Last()).TagValues);
            Thread.Sleep(300);
            Assert.Equal(0u, hub.Waiting(hub.cm.MQ_INTEGRATION_QUEUE_NAME) + hub.Waiting(hub.cm.MQ_SYNCPROXY_QUEUE_NAME));
            Assert.Contains("No valid separators were found for the CSV file", Hub.TodaysLog().Substring(logged));
        }
    }
}
