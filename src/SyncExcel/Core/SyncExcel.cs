/*
 * Reads rows from configured spreadsheet or CSV files and publishes each row as an element message
 * over RabbitMQ, driven by configuration messages that arrive on a queue. GetElementsToSync
 * publishes a parameter request for active "Excel Sync" objects. ReaderSyncConfiguration consumes
 * the replies: each configuration is checked for required tag values, for unique hierarchy levels
 * and for whether its schedule is due. A due configuration has its sheet loaded, and every row is
 * turned into an Element by CreateAttributes and CreateTags and then published. A "Last read at"
 * update is sent back afterwards so the next schedule check starts from that time. All work shares
 * the injected config, Rabbit, Excel and log-pull managers.
 */
using ExcelDataReader;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using SyncExcel.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SyncExcel.Core
{
    /// <summary>
    /// Holds no row state between messages: each configuration message is validated and processed
    /// from scratch, and only the injected managers are kept across calls.
    /// </summary>
    internal class SyncExcel
    {
        /// <summary>
        /// The shared managers: cm supplies the logger, queue and routing names, timestamp format
        /// and file alias map; rbMQ owns the consumer and the publish channels; em is kept but not
        /// used by any method here; lp handles type-2 messages.
        /// </summary>
        private ConfigManager cm;
        private RabbitManager rbMQ;
        private ExcelManager em;
        private LogPuller lp;

        /// <summary>
        /// The ref modifiers on class-typed parameters would only let this constructor reassign the
        /// caller's variables, which it doesn't do, so the fields simply refer to the same
        /// instances the caller holds.
        /// </summary>
        public SyncExcel(ref ConfigManager cm, ref RabbitManager rbMQ, ref ExcelManager em, LogPuller lp)
        {
            this.cm = cm;
            this.rbMQ = rbMQ;
            this.em = em;
            this.lp = lp;
        }

        /// <summary>
        /// Starts a sync cycle by publishing a GET_PARAMETERS request whose QueueName and
        /// RoutingKey are the SyncExcel ones, which is the queue ReaderSyncConfiguration consumes.
        /// </summary>
        public void GetElementsToSync()
        {
            cm.logger.Log("DEBUG", "start GetElementsToSync");

            // Without a license nothing is published, so no configuration messages are requested
            // and no rows are read in this cycle.
            if (cm.LICENSED)
            {
                SyncParameters sqlParameter;
                // Asks for objects of stereotype "Excel Sync" whose "Is active" tag equals "True".
                sqlParameter = MakeSyncParameterModel("Is active", "True", "Excel Sync");
                SendToRabbitSyncParameter(sqlParameter);
                cm.logger.Log("INFO", "sqlParameter was sent to Rabbit");
            }
            else
                cm.logger.Log("ERROR", "This computer is not licensed Please get a valid license at https://licenses.example");
        }

        /// <summary>
        /// Registers the handler before BasicConsume starts delivery, so no message arrives without
        /// a handler. Because autoAck is true, every message is acknowledged on delivery; a message
        /// whose handling throws is only logged and is not redelivered.
        /// </summary>
        public void ReaderSyncConfiguration()
        {
            rbMQ.consumerSyncExcel.Received += (model, msj) =>
            {
                cm.logger.Log("DEBUG", "ReaderSyncConfiguration - Rabbit Received");
                // The body is decoded as UTF-8 before the JSON is inspected or deserialized.
                var body = msj.Body.ToArray();
                var message = Encoding.UTF8.GetString(body);
                DateTime tempTime = DateTime.Now;
                // Truncates the current time to the whole hour, e.g. 14:37:52 becomes 14:00:00, so
                // the stored "Last read at" lines up with the hour-truncated clock used in
                // TimeValidator.
                DateTime startDate = new DateTime(tempTime.Year, tempTime.Month, tempTime.Day, tempTime.Hour, 0, 0);
                string newDateFormat = startDate.ToString(cm.DEFAULT_TIMESTAMP_FORMAT);
                try
                {
                    // The message kind is chosen by a plain substring test on the raw JSON, so the
                    // property must be written with no space after the colon. Kind 1 is a sync
                    // configuration and kind 2 is handed to the log puller.
                    if (message.Contains("\"MessageType\":1"))
                    {
                        var modelSyncConfig = JsonConvert.DeserializeObject<SyncConfiguration>(message);
                        cm.logger.Log("INFO", "ReaderSyncConfiguration - Stereotype: " + modelSyncConfig.Stereotype + " and guid: " + modelSyncConfig.Guid);
                        bool tagsConectors = TagsParentValidator(modelSyncConfig);
                        // Both validators run before the if, so both log their results even when
                        // the first one already fails.
                        bool hierarchyValidator = HierarchyValidator(modelSyncConfig.AttributeConnections, modelSyncConfig.TagValueConnections);

                        // TimeValidator runs only when both earlier checks pass, because &&
                        // short-circuits, so its schedule log line appears only for otherwise
                        // valid configurations.
                        if (tagsConectors && hierarchyValidator && TimeValidator(modelSyncConfig))
                        {
                            DataTable excelTable = GetExcelSheetToProcess(modelSyncConfig);
                            // A null table means the file could not be read, the sheet name did
                            // not match, or the CSV separators were not recognised; in that case
                            // "Last read at" is not advanced and the next due check retries.
                            if (excelTable != null)
                            {
                                ProcessAndSendElement(excelTable, modelSyncConfig);
                                // Runs after ProcessAndSendElement, which catches its own
                                // exceptions, so the read time is recorded even if some or all
                                // rows failed to publish.
                                SendLastReadToRabbit(modelSyncConfig, newDateFormat);
                            }
                        }
                    }
                    else if (message.Contains("\"MessageType\":2"))
                    {
                        SyncParameters sqlParameterModel = JsonConvert.DeserializeObject<SyncParameters>(message);
                        lp.LogPullerModuleMain(sqlParameterModel);
                    }
                }
                catch (JsonSerializationException e)
                {
                    cm.logger.Log("ERROR", "ReaderSyncConfiguration: Incorrect Object Type: " + e);
                }
                catch (Exception e)
                {
                    cm.logger.Log("ERROR", "ReaderSyncConfiguration-Exception: " + e);
                }
            };
            // Consumes the SyncExcel queue with automatic acknowledgement and the handler attached
            // above.
            rbMQ.readChannelSyncExcel.BasicConsume(cm.MQ_SYNCEXCEL_QUEUE_NAME, true, rbMQ.consumerSyncExcel);
        }

        /// <summary>
        /// Publishes the hour-truncated read time for the processed configuration back through the
        /// sync proxy.
        /// </summary>
        private void SendLastReadToRabbit(SyncConfiguration modelSyncConfig, string newDateFormat)
        {
            var sqlParameter = SetLastReadAt(modelSyncConfig, newDateFormat);
            SendToRabbitSyncParameter(sqlParameter);
            cm.logger.Log("INFO", "ReaderSyncConfiguration. Microfocus resource element with Stereotype: " + modelSyncConfig.Stereotype + " and guid: " + modelSyncConfig.Guid + "was synced at " + sqlParameter);
        }

        /// <summary>
        /// Builds a SET_EXECUTION_TIME message that writes the "Last read at" tag of the object
        /// identified by ObjectID; the value must use cm.DEFAULT_TIMESTAMP_FORMAT because
        /// TimeValidator parses it with exactly that format.
        /// </summary>
        private SyncParameters SetLastReadAt(SyncConfiguration modelSyncConfig, string newDateFormat)
        {
            return new SyncParameters
            {
                ObjectID = modelSyncConfig.ObjectID,
                TagName = "Last read at",
                TagValue = newDateFormat,
                MessageType = Message.Mode.SET_EXECUTION_TIME
            };
        }

        /// <summary>
        /// Serializes the parameter model and publishes it on the sync proxy channel with the sync
        /// proxy routing key; both the initial request and the "Last read at" update go this way.
        /// </summary>
        private void SendToRabbitSyncParameter(SyncParameters syncParameter)
        {
            var json = JsonConvert.SerializeObject(syncParameter);
            rbMQ.Publish(json, cm.MQ_SYNCPROXY_ROUTING_KEY, rbMQ.publishChannelSyncProxy);
        }

        /// <summary>
        /// Builds the parameter query for active sync objects. The two port rules ask for
        /// connections from "Column" ports to both "Attribute" and "Tag Value" ports, which later
        /// arrive as AttributeConnections and TagValueConnections.
        /// </summary>
        private SyncParameters MakeSyncParameterModel(string tagName, string tagValue, string stereotype)
        {
            //Attribute and Tag Value should always be there
            cm.logger.Log("DEBUG", "start MakeSyncParameterModel");
            SyncParameters.PortRule pRule1 = new SyncParameters.PortRule { StereotypeSource = "Column", StereotypeTarget = "Attribute" };
            SyncParameters.PortRule pRule2 = new SyncParameters.PortRule { StereotypeSource = "Column", StereotypeTarget = "Tag Value" };
            return new SyncParameters
            {
                TagName = tagName,
                TagValue = tagValue,
                Stereotype = stereotype,
                PortRules = new List<SyncParameters.PortRule> { pRule1, pRule2 },
                RoutingKey = cm.MQ_SYNCEXCEL_ROUTING_KEY,
                MessageType = Message.Mode.GET_PARAMETERS,
                QueueName = cm.MQ_SYNCEXCEL_QUEUE_NAME,
                ProductName = cm.PRODUCT_NAME
            };
        }

        /// <summary>
        /// Converts a column letter to a one-based index in base 26 where A is 1 and Z is 26: "C"
        /// gives 3, and "AB" gives 1*26 + 2 = 28. Callers subtract 1 to index the row's ItemArray.
        /// An empty string gives 0, so the index is -1 and the read throws in the caller's try
        /// block.
        /// </summary>
        private int ColumnLetterToNumber(string columnLetter)
        {
            int sum = 0;
            for (int i = 0; i < columnLetter.Length; i++)
            {
                sum *= 26;
                sum += (columnLetter[i] - 'A' + 1);
            }
            return sum;
        }

        /// <summary>
        /// Returns false on the first tag value that is null or empty, unless its name is one of
        /// the five optional tags listed. Only the first missing tag is logged, because the loop
        /// breaks there.
        /// </summary>
        private bool TagsParentValidator(SyncConfiguration modelSyncConfig)
        {
            cm.logger.Log("DEBUG", "Start TagsParentValidator");
            bool retResult = true;
            foreach (var item in modelSyncConfig.TagValues)
            {
                var varTagValue = item.Value;
                var tagValueName = item.Key;
                if (tagValueName != "Last read at" && tagValueName != "First row contains headers" && tagValueName != "List separator" && tagValueName != "Sync timestamp tag" && tagValueName != "Stereotype")
                    if (varTagValue == "" || varTagValue == null)
                    {
                        cm.logger.Log("ERROR", "TagsParentValidator - Please fill tag value: " + tagValueName + " for SyncExcel element with guid: " + modelSyncConfig.Guid + ", to sync");
                        retResult = false;
                        break;
                    }
            }
            return retResult;
        }

        /// <summary>
        /// Valid when no connection defines a hierarchy level, or when every non-zero level across
        /// attribute and tag connections is distinct. The attribute connections are checked for
        /// repeats first; only then are their levels collected, and the tag levels are appended to
        /// the same list. Example: attribute levels "1" and "2" plus tag level "2" make the tag
        /// pass return null, so the configuration is rejected.
        /// </summary>
        private bool HierarchyValidator(List<SyncConfiguration.Connection> attributesConfig, List<SyncConfiguration.Connection> tagValuesConfig)
        {
            cm.logger.Log("DEBUG", "start HierarchyValidator");
            bool isValid = true;
            List<string> tempHierarchy = null;
            bool isAttribHierarchyRepeat = false;
            bool haveAttribHierarchy = HaveHearchyValues(attributesConfig);
            bool haveTagHierarchy = HaveHearchyValues(tagValuesConfig);

            if (haveAttribHierarchy)
            {
                // tempHierarchy is null here, and the callee fills only its own parameter copy, so
                // the caller's list stays null after this call and is built by MakeHerarchyList.
                isAttribHierarchyRepeat = HaveHearchyValuesRepeat(attributesConfig, tempHierarchy);
                if (!isAttribHierarchyRepeat)
                    tempHierarchy = MakeHerarchyList(attributesConfig, tempHierarchy);
            }

            // After an attribute repeat the tag levels are not collected, and tempHierarchy stays
            // null, which makes the result invalid below.
            if (haveTagHierarchy && !isAttribHierarchyRepeat)
                tempHierarchy = MakeHerarchyList(tagValuesConfig, tempHierarchy);

            // A null list with hierarchy present means a repeat was found, either among the
            // attributes or while merging tag levels into the attribute levels.
            if (!haveAttribHierarchy && !haveTagHierarchy)
                isValid = true;
            else if (tempHierarchy == null)
                isValid = false;

            cm.logger.Log("DEBUG", "HierarchyValidator = " + isValid);
            return isValid;
        }

        /// <summary>
        /// True if any connection's target has a "Defines hierarchical folder at level" value that
        /// is neither empty nor "0"; the loop does not stop at the first match.
        /// </summary>
        private bool HaveHearchyValues(List<SyncConfiguration.Connection> ports)
        {
            var result = false;
            foreach (var conector in ports)
            {
                var temp = conector.Target.TagValues["Defines hierarchical folder at level"];
                if (temp != "0" && !string.IsNullOrEmpty(temp))
                {
                    result = true;
                }
            }
            cm.logger.Log("DEBUG", "HaveHearchyValues for attributes = " + result);
            return result;
        }

        /// <summary>
        /// Detects a repeated level among one list of connections by collecting the levels into a
        /// local list and stopping at the first duplicate. A repeat is printed to the console and
        /// not to cm.logger.
        /// </summary>
        private bool HaveHearchyValuesRepeat(List<SyncConfiguration.Connection> ports, List<string> tempHierarchy)
        {
            var result = false;
            foreach (var conector in ports)
            {
                var temp = conector.Target.TagValues["Defines hierarchical folder at level"];
                if (temp != "0" && !string.IsNullOrEmpty(temp))
                {
                    if (tempHierarchy == null)
                    {
                        tempHierarchy = new List<string> { temp };
                    }
                    else if (!tempHierarchy.Contains(temp))
                    {
                        tempHierarchy.Add(temp);
                    }
                    else
                    {
                        Console.WriteLine("MakeHerarchyList: hierarchical folder at level can't have repeated values: " + temp);
                        result = true;
                        break;
                    }
                }
            }
            cm.logger.Log("DEBUG", "HaveHearchyValuesRepeat for attributes = " + result);
            return result;
        }

        /// <summary>
        /// Decides whether a configuration is due. "Read file only after" is read as HH?MM, and the
        /// next due time is "Last read at" plus "Synchronize every" in the given units. A
        /// configuration that was read before is due once both the start time and the next due time
        /// are at or before the current hour. A configuration that was never read is due only
        /// during the start hour.
        /// </summary>
        private bool TimeValidator(SyncConfiguration tagsConectorsConfig)
        {
            cm.logger.Log("DEBUG", "start TimeValidator");
            string sReadFileAfter = tagsConectorsConfig.TagValues["Read file only after"];
            string sLastReadAt = tagsConectorsConfig.TagValues["Last read at"];
            string sSyncronizeEvery = tagsConectorsConfig.TagValues["Synchronize every"];
            string sSyncUnits = tagsConectorsConfig.TagValues["Synchronize units"];

            var timeNow = DateTime.Now;
            // Comparisons use the current time truncated to the hour, so minutes past the hour
            // never make a configuration due early.
            timeNow = new DateTime(timeNow.Year, timeNow.Month, timeNow.Day, timeNow.Hour, 0, 0);
            DateTime dtRAfter = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
            DateTime dtLastRead;
            // Takes characters 0-1 as the hour and 3-4 as the minutes, so "08:30" gives today at
            // 08:30. A shorter string throws, and the exception is caught by the message handler.
            dtRAfter = dtRAfter.AddHours(double.Parse(sReadFileAfter.Substring(0, 2)));
            dtRAfter = dtRAfter.AddMinutes(double.Parse(sReadFileAfter.Substring(3, 2)));

            bool isValid = false;
            dtLastRead = new DateTime();

            if (sLastReadAt != "" && sLastReadAt != null)
            {
                // Parsing must match the format written by SetLastReadAt, otherwise ParseExact
                // throws and the message is dropped with a logged error.
                dtLastRead = DateTime.ParseExact(sLastReadAt, cm.DEFAULT_TIMESTAMP_FORMAT, CultureInfo.InvariantCulture);

                // Units other than the four listed leave dtLastRead at the last read time itself,
                // so only the start time then gates a configuration that was read before.
                if (sSyncUnits == "Hours")
                {
                    dtLastRead = dtLastRead.AddHours(Convert.ToDouble(sSyncronizeEvery));
                }
                else if (sSyncUnits == "Days")
                {
                    dtLastRead = dtLastRead.AddDays(Convert.ToDouble(sSyncronizeEvery));
                }
                else if (sSyncUnits == "Weeks")
                {
                    // Weeks are converted to days, e.g. 2 weeks add 14 days.
                    dtLastRead = dtLastRead.AddDays(Convert.ToDouble(sSyncronizeEvery) * 7.0);
                }
                else if (sSyncUnits == "Months")
                {
                    dtLastRead = dtLastRead.AddMonths(Convert.ToInt32(sSyncronizeEvery));
                }
            }

            // Example: start "08:30", now 09:10 (so timeNow is 09:00), Days unit, every 1, last
            // read yesterday at 09:00. The next due time is 09:00 today and the start time is
            // 08:30, both at or before 09:00, so the configuration is due. Never read, now 08:45:
            // timeNow 08:00 is before 08:30, but the hours match, so it is due as well.
            if ((dtRAfter <= timeNow && !string.IsNullOrEmpty(sLastReadAt) && dtLastRead <= timeNow) || (string.IsNullOrEmpty(sLastReadAt) && dtRAfter.Hour == timeNow.Hour))
            {
                isValid = true;
            }
            else
            {
                cm.logger.Log("INFO", "there are not elements with read data only or valid syncronize values. Waiting for valid items");
            }
            return isValid;
        }

        /// <summary>
        /// Adds each non-zero, non-empty level to tempHierarchy, creating the list if it is null,
        /// and returns it. On the first level already present it returns null, which
        /// HierarchyValidator treats as invalid. Passing the attribute list in again is what
        /// catches a level shared by an attribute and a tag.
        /// </summary>
        private List<string> MakeHerarchyList(List<SyncConfiguration.Connection> ports, List<string> tempHierarchy)
        {
            cm.logger.Log("DEBUG", "start MakeHerarchyList");
            foreach (var conector in ports)
            {
                var temp = conector.Target.TagValues["Defines hierarchical folder at level"];
                if (temp != "0" && !string.IsNullOrEmpty(temp))
                {
                    if (tempHierarchy == null)
                    {
                        tempHierarchy = new List<string> { temp };
                        cm.logger.Log("INFO", "MakeHerarchyList: New hierarchical folder at level value: " + temp);
                    }
                    else if (!tempHierarchy.Contains(temp))
                    {
                        tempHierarchy.Add(temp);
                        cm.logger.Log("INFO", "MakeHerarchyList: New hierarchical folder at level value: " + temp);
                    }
                    else
                    {
                        cm.logger.Log("ERROR", "MakeHerarchyList: hierarchical folder at level can't have repeated values: " + temp);
                        tempHierarchy = null;
                        break;
                    }
                }
            }
            return tempHierarchy;
        }

        /// <summary>
        /// Resolves "File alias" through cm.EXCELFILES to a file path, opens it read-only and loads
        /// it into a DataSet. Any failure, such as an unknown alias, a missing file or a bad header
        /// flag, is logged and returns null, which makes the caller skip processing.
        /// </summary>
        private DataTable GetExcelSheetToProcess(SyncConfiguration modelSyncConfig)
        {
            cm.logger.Log("DEBUG", "Start GetExcelSheetToProcess");
            try
            {
                string keyPath = modelSyncConfig.TagValues["File alias"];
                string sheetName = modelSyncConfig.TagValues["Sheet name"];
                string headers = modelSyncConfig.TagValues["First row contains headers"];
                // A missing header flag defaults to "true". The value goes through bool.Parse,
                // which accepts "True" or "true" in any case; any other text throws and leads to
                // null.
                headers = headers ?? "true";
                string typeFile = null;
                DataTable elementToSync = null;
                // The using declaration keeps the stream open until the method returns, after
                // AsDataSet has read it.
                using var dir = File.Open(cm.EXCELFILES[keyPath], FileMode.Open, FileAccess.Read);
                ExcelDataReader.IExcelDataReader excelReader = null;

                // The reader is chosen by testing the file path text for "csv" first and then
                // "xls". A path matching neither leaves excelReader null, AsDataSet then throws,
                // and the catch returns null.
                if (dir.Name.Contains("csv"))
                {
                    // Uses ISO-8859-1 when no encoding can be detected, and tries comma, semicolon
                    // and tab as the separator.
                    excelReader = ExcelDataReader.ExcelReaderFactory.CreateCsvReader(dir, new ExcelDataReader.ExcelReaderConfiguration() { FallbackEncoding = System.Text.Encoding.GetEncoding("iso-8859-1"), AutodetectSeparators = new char[] { ',', ';', '\t' } });
                    typeFile = "csv";
                }
                else if (dir.Name.Contains("xls") || dir.Name.Contains("xlsx"))
                {
                    excelReader = ExcelDataReader.ExcelReaderFactory.CreateReader(dir, new ExcelDataReader.ExcelReaderConfiguration() { FallbackEncoding = System.Text.Encoding.GetEncoding("iso-8859-1") });
                    typeFile = "xls";
                }

                // With UseHeaderRow true, the first row becomes the column names and is not
                // returned as data, so row processing starts at the second sheet row.
                var result = excelReader.AsDataSet(new ExcelDataSetConfiguration() { ConfigureDataTable = _ => new ExcelDataTableConfiguration() { UseHeaderRow = bool.Parse(headers) } });

                if (typeFile == "csv")
                {
                    elementToSync = result.Tables[0];
                    // If the first row has at most one cell, no listed separator split the lines,
                    // so the file is rejected. An empty CSV throws on Rows[0] and ends in the
                    // catch instead.
                    if (elementToSync.Rows[0].ItemArray.Length <= 1)
                    {
                        elementToSync = null;
                        cm.logger.Log("ERROR", "No valid separators were found for the CSV file. Correct to synchronize. only: ( , ; TAB )");
                    }
                }
                else
                {
                    // The CSV branch always uses the first table, but workbooks are looked up by
                    // "Sheet name"; an unknown sheet name yields null from the table collection's
                    // name indexer.
                    elementToSync = result.Tables[sheetName];
                }

                return elementToSync;
            }
            catch (Exception e)
            {
                cm.logger.Log("ERROR", "GetExcelSheetToProcess-Exception creating the element: " + e.Message + " | " + e.StackTrace + " [ " + e.GetType().ToString() + "]");
                return null;
            }
        }

        /// <summary>
        /// Builds one Element per row and publishes the JSON on the integration channel. A row
        /// whose MakeElement fails is logged and skipped. contador counts only the rows actually
        /// published. An exception thrown while publishing ends the loop for the remaining rows.
        /// </summary>
        private void ProcessAndSendElement(DataTable excelTable, SyncConfiguration modelSyncConfig)
        {
            cm.logger.Log("DEBUG", "start ProcessAndSendElement");
            try
            {
                if (excelTable != null)
                {
                    int contador = 0;
                    foreach (var resource in excelTable.Rows)
                    {
                        var Resource = ((DataRow)resource).ItemArray;
                        var element = MakeElement(Resource, modelSyncConfig);
                        if (element != null)
                        {
                            var message = JsonConvert.SerializeObject(element);
                            rbMQ.Publish(message, cm.MQ_INTEGRATION_ROUTING_KEY, rbMQ.publishChannelIntegration);
                            contador++;
                            cm.logger.Log("DEBUG", "ProcessAndSendElement: " + contador + ".item send to RabbitMQ : " + message);
                        }
                        else
                        {
                            cm.logger.Log("ERROR", "ProcessAndSendElement: element not valid was not send to rabbid ");
                        }
                    }
                }
                else
                    cm.logger.Log("ERROR", "ProcessAndSendElement: DataTable is null");
            }
            catch (Exception e)
            {
                cm.logger.Log("ERROR", "ProcessAndSendElement-Exception creating the element: " + e.Message + " | " + e.StackTrace + " [ " + e.GetType().ToString() + "]");
            }
        }

        /// <summary>
        /// Fills the element's type, stereotype and package from the configuration's tags, then
        /// fills its attributes and tag values from the row's cells. Hierarchy values gathered by
        /// both passes go into tempUrl, keyed by level. Any exception, including a duplicate level
        /// key, returns null so the row is skipped.
        /// </summary>
        private Element MakeElement(dynamic resource, SyncConfiguration modelSyncConfig)
        {
            cm.logger.Log("DEBUG", "Start MakeElement ");
            Element elemento = new Element();
            try
            {
                string syncTimeStampTagValue = modelSyncConfig.TagValues["Sync timestamp tag"];
                elemento.Type = modelSyncConfig.TagValues["Object Type"];
                // An empty "Stereotype" tag is sent as null rather than as an empty string.
                elemento.Stereotype = (string.IsNullOrEmpty(modelSyncConfig.TagValues["Stereotype"])) ? null : modelSyncConfig.TagValues["Stereotype"];
                elemento.PackageGUID = modelSyncConfig.TagValues["Main package"];

                elemento.TagValuesKey = new List<string>() { };
                elemento.TagValuesKeyOperator = new List<string>() { };
                elemento.AttributesToSync = new List<string>() { };

                var tempUrl = new Dictionary<string, string>();
                // Both builders return the same element and dictionary they receive; with dynamic,
                // the tuple is read back through Item1 and Item2.
                dynamic attributesResult = CreateAttributes(elemento, resource, modelSyncConfig, tempUrl);
                elemento = attributesResult.Item1;
                tempUrl = attributesResult.Item2;

                dynamic tagsResult = CreateTags(elemento, resource, modelSyncConfig, tempUrl);
                elemento = tagsResult.Item1;
                tempUrl = tagsResult.Item2;

                if (elemento != null)
                {
                    //agregar el tag "Last Sync"
                    if (!string.IsNullOrEmpty(syncTimeStampTagValue))
                    {
                        elemento.TagValues = elemento.TagValues ?? new List<Model.TagValue>();
                        var mytag = new Model.TagValue { Tag = syncTimeStampTagValue, Value = DateTime.Now.ToString(cm.DEFAULT_TIMESTAMP_FORMAT) };
                        elemento.TagValues.Add(mytag);
                    }

                    // PackageURL lists the hierarchy values ordered by level key; e.g. level "2" →
                    // "Sub" and level "1" → "Top" give ["Top", "Sub"]. No list is set when no
                    // connection defines a level.
                    if (tempUrl.Count > 0)
                    {
                        List<string> sorted = new List<string>();
                        foreach (var item in tempUrl.OrderBy(x => x.Key))
                        {
                            sorted.Add(item.Value);
                        }
                        elemento.PackageURL = sorted;
                    }
                }
            }
            catch (Exception e)
            {
                cm.logger.Log("ERROR", "MakeElement-Exception creating the element: " + e.Message + " | " + e.StackTrace + " [ " + e.GetType().ToString() + "]");
                elemento = null;
            }
            return elemento;
        }

        /// <summary>
        /// For each attribute connection, Source.Name is the column letter and the Target tags
        /// describe the mapping. Missing settings default to no currency symbol, prefix or suffix,
        /// level "0", operator "=" and not a key. A non-empty cell is cleaned, given its prefix and
        /// suffix, and stored in the element attribute named by "Element attribute". A key flag is
        /// only honoured for Name and Alias.
        /// </summary>
        private (
                  Element,
                  Dictionary<string, string>
                )
        CreateAttributes(Element elemento, dynamic resource, SyncConfiguration modelSyncConfig, Dictionary<string, string> tempUrl)
        {
            cm.logger.Log("DEBUG", "Start CreateAttributes ");
            List<SyncConfiguration.Connection> attributesConfig = modelSyncConfig.AttributeConnections;
            var attrStereotype = modelSyncConfig.Stereotype;
            for (int i = 0; i < attributesConfig.Count; i++)
            {
                string currencySymbol = attributesConfig[i].Source.TagValues["Currency symbol"];
                var excelColumnGuid = attributesConfig[i].Source.Guid;
                string attributesName = attributesConfig[i].Source.Name;
                string hierarchicalLevel = attributesConfig[i].Target.TagValues["Defines hierarchical folder at level"];
                string addPrefix = attributesConfig[i].Target.TagValues["Prefix"];
                string addSuffix = attributesConfig[i].Target.TagValues["Suffix"];
                string compareWith = attributesConfig[i].Target.TagValues["Compare primary key with"];
                string isPrimaryKey = attributesConfig[i].Target.TagValues["Is primary key"];
                string attributeElement = attributesConfig[i].Target.TagValues["Element attribute"];
                string strResponse = null;

                currencySymbol = (string.IsNullOrEmpty(currencySymbol)) ? "" : currencySymbol;
                attributesName = (string.IsNullOrEmpty(attributesName)) ? "" : attributesName;
                hierarchicalLevel = (string.IsNullOrEmpty(hierarchicalLevel)) ? "0" : hierarchicalLevel;
                addPrefix = (string.IsNullOrEmpty(addPrefix)) ? "" : addPrefix;
                addSuffix = (string.IsNullOrEmpty(addSuffix)) ? "" : addSuffix;
                compareWith = (string.IsNullOrEmpty(compareWith)) ? "=" : compareWith;
                isPrimaryKey = (string.IsNullOrEmpty(isPrimaryKey)) ? "False" : isPrimaryKey;
                attributeElement = (string.IsNullOrEmpty(attributeElement)) ? "" : attributeElement;

                bool isEmptyColumn = false;

                if (attributesName != null)
                {
                    try
                    {
                        // Subtracts 1 from the one-based column number to index the zero-based
                        // ItemArray. Either branch yields text; an empty cell arrives as DBNull,
                        // whose text is empty and counts as an empty column below.
                        dynamic cellValue = resource[ColumnLetterToNumber(attributesName) - 1];
                        strResponse = (cellValue.GetType().Name == "string") ? cellValue : cellValue.ToString();
                    }
                    catch (Exception e)
                    {
                        cm.logger.Log("ERROR", "CreateAttributes-exception: " + e);
                        // A column outside the row, or a bad letter, skips only this connection
                        // and leaves the rest of the element to be built.
                        continue;
                    }
                    isEmptyColumn = string.IsNullOrEmpty(strResponse);
                }
                else
                {
                    cm.logger.Log("ERROR", "CreateAttributes: The Column attribute with guid: \"" + excelColumnGuid + "\" is empty for Excel element with stereotype: " + attrStereotype + ", please check and fill the name attribute to sync.");
                }
                if (!isEmptyColumn)
                {
                    if (!string.IsNullOrEmpty(currencySymbol))
                    {
                        // Removes every occurrence of the currency symbol before the prefix and
                        // suffix are added, e.g. "$1,200" with "$" becomes "1,200".
                        strResponse = strResponse.Replace(currencySymbol, "");
                    }
                    strResponse = addPrefix + strResponse + addSuffix;
                    //map to attribute elemen 
                    if (attributeElement == "Name")
                    {
                        elemento.Name = strResponse;
                        // AttributesToSync records which element attributes this row set. An
                        // "Element attribute" value outside the eight handled names changes no
                        // attribute, but a non-zero level still records the value for the
                        // hierarchy.
                        elemento.AttributesToSync.Add(attributeElement);
                        if (isPrimaryKey == "True")
                            elemento.NameIsKey = true;

                        // Any comparison other than exactly "LIKE" is sent as "=".
                        elemento.NameKeyOperator = ("LIKE".Equals(compareWith)) ? "LIKE" : "=";
                    }
                    else if (attributeElement == "Alias")
                    {
                        elemento.Alias = strResponse;
                        elemento.AttributesToSync.Add(attributeElement);
                        if (isPrimaryKey == "True")
                            elemento.AliasIsKey = true;

                        elemento.AliasKeyOperator = ("LIKE".Equals(compareWith)) ? "LIKE" : "=";

                    }
                    else if (attributeElement == "Author")
                    {
                        elemento.Author = strResponse;
                        elemento.AttributesToSync.Add(attributeElement);
                    }
                    else if (attributeElement == "Notes")
                    {
                        elemento.Notes = strResponse;
                        elemento.AttributesToSync.Add(attributeElement);
                    }
                    else if (attributeElement == "Version")
                    {
                        elemento.Version = strResponse;
                        elemento.AttributesToSync.Add(attributeElement);
                    }
                    else if (attributeElement == "Status")
                    {
                        elemento.Status = strResponse;
                        elemento.AttributesToSync.Add(attributeElement);
                    }
                    else if (attributeElement == "Phase")
                    {
                        elemento.Phase = strResponse;
                        elemento.AttributesToSync.Add(attributeElement);
                    }
                    else if (attributeElement == "Keywords")
                    {
                        elemento.Keywords = strResponse;
                        elemento.AttributesToSync.Add(attributeElement);
                    }

                    // A non-numeric level throws here and drops the whole element in MakeElement.
                    // Adding a level already present in tempUrl also throws, which
                    // HierarchyValidator's uniqueness check is meant to prevent.
                    if (int.Parse(hierarchicalLevel) > 0)
                    {
                        tempUrl.Add(hierarchicalLevel, strResponse);
                    }
                }
                else
                {
                    cm.logger.Log("ERROR", "CreateAttributes: The Column attribute is not found for Excel element with stereotype: " + attrStereotype + " and column name: " + attributesName);
                }
            }
            return (elemento, tempUrl);
        }

        /// <summary>
        /// Builds one TagValue per tag connection whose cell was read. The value is transformed
        /// according to the source's "Data type" and stored in Value, or in Notes when "Store in
        /// notes" is "True". Key tags append their name and operator to TagValuesKey and
        /// TagValuesKeyOperator at the same index, so the two lists stay parallel. A tag is added
        /// with its name even when its conversion failed, leaving Value and Notes unset.
        /// </summary>
        private (
                 Element,
                 Dictionary<string,string>
               )
        CreateTags(Element elemento, dynamic resource, SyncConfiguration modelSyncConfig, Dictionary<string, string> tempUrl)
        {
            cm.logger.Log("DEBUG", "Start CreateTags");
            var tagValues = new List<Model.TagValue>() { };
            List<SyncConfiguration.Connection> tagsConectorsConfig = modelSyncConfig.TagValueConnections;
            var tagStereotype = modelSyncConfig.Stereotype;
            var guidElement = modelSyncConfig.Guid;

            for (int i = 0; i < tagsConectorsConfig.Count; i++)
            {
                var excelAttributeName = tagsConectorsConfig[i].Source.Name;
                var currencySymbol = tagsConectorsConfig[i].Source.TagValues["Currency symbol"];
                var dataType = tagsConectorsConfig[i].Source.TagValues["Data type"];
                var dateFormat = tagsConectorsConfig[i].Source.TagValues["Date format"];
                var decimalSeparator = tagsConectorsConfig[i].Source.TagValues["Decimal separator"];
                var excelPath = tagsConectorsConfig[i].Source.Name;
                var attributeName = tagsConectorsConfig[i].Target.Name;
                var addPrefix = tagsConectorsConfig[i].Target.TagValues["Prefix"];
                var addSuffix = tagsConectorsConfig[i].Target.TagValues["Suffix"];
                var dateFormatPort = tagsConectorsConfig[i].Target.TagValues["Date format"];
                var decimalSeparatorPort = tagsConectorsConfig[i].Target.TagValues["Decimal separator"];
                var hierarchicalLevel = tagsConectorsConfig[i].Target.TagValues["Defines hierarchical folder at level"];
                var compareWith = tagsConectorsConfig[i].Target.TagValues["Compare primary key with"];
                var isPrimaryKey = tagsConectorsConfig[i].Target.TagValues["Is primary key"];
                var storeInNotes = tagsConectorsConfig[i].Target.TagValues["Store in notes"];
                string strResponse = null;

                if (excelPath != null)
                {
                    try
                    {
                        // Uses the same letter-to-index rule as CreateAttributes; a read failure
                        // skips this connection without adding a tag.
                        dynamic cellValue = resource[ColumnLetterToNumber(excelPath) - 1];
                        strResponse = (cellValue.GetType().Name == "string") ? cellValue : cellValue.ToString();
                    }
                    catch (Exception e)
                    {
                        cm.logger.Log("ERROR", "Exception creating the element: " + e.Message + " | " + e.StackTrace + " [ " + e.GetType().ToString() + "]");
                        continue;
                    }
                }
                else
                {
                    cm.logger.Log("ERROR", "CreateTags: The Excel Path attribute: \"" + excelAttributeName + "\" is empty for excel element with stereotype: " + tagStereotype + ", please check and fill the column name to sync the attribute");
                }

                var tag = new Model.TagValue();
                if (strResponse != null)
                {
                    //remove currency symbol
                    if (currencySymbol != null && currencySymbol != "")
                    {
                        strResponse = strResponse.Replace(currencySymbol, "");
                    }

                    //for values String convert separator in the excel response
                    if (dataType == "String" && !string.IsNullOrEmpty(decimalSeparator))
                    {
                        if (strResponse.Contains(decimalSeparator))
                        {
                            if (storeInNotes == "True")
                                tag.Notes = addPrefix + strResponse.Replace(decimalSeparator, decimalSeparatorPort) + addSuffix;
                            else
                                tag.Value = addPrefix + strResponse.Replace(decimalSeparator, decimalSeparatorPort) + addSuffix;

                            if (isPrimaryKey == "True")
                            {
                                elemento.TagValuesKey.Add(attributeName);
                                elemento.TagValuesKeyOperator.Add(("LIKE".Equals(compareWith)) ? "LIKE" : "=");
                            }
                        }
                        else
                        {
                            cm.logger.Log("ERROR", "CreateTags:: decimal separator in excel attribute element, does not match with excel response attribute for \r\n  Excel value: " + excelAttributeName + " in exel element with guid: " + guidElement);
                        }
                    }
                    else if (dataType == "String" && (decimalSeparator == null || decimalSeparator == "") && dateFormat != null && dateFormat != "")
                    {
                        try
                        {
                            //Date in String
                            if (strResponse != null)
                            {
                                DateTime tempDate = DateTime.ParseExact(strResponse, dateFormat, CultureInfo.InvariantCulture);
                                if (storeInNotes == "True")
                                    tag.Notes = addPrefix + tempDate.ToString(dateFormatPort) + addSuffix;
                                else
                                    tag.Value = addPrefix + tempDate.ToString(dateFormatPort) + addSuffix;

                                if (isPrimaryKey == "True")
                                {
                                    elemento.TagValuesKey.Add(attributeName);
                                    elemento.TagValuesKeyOperator.Add(("LIKE".Equals(compareWith)) ? "LIKE" : "=");
                                }
                            }
                        }
                        catch
                        {
                            cm.logger.Log("ERROR", "CreateTags: date: " + strResponse + ".Type string, does not have a correct format");
                        }
                    }
                    else if (dataType == "Date" || dataType == "Datetime" || dataType == "Unix timestamp")
                    {
                        //Date, Datetime, Unix timestamp
                        try
                        {
                            if (strResponse != null)
                            {
                                // Unix timestamps are whole seconds converted to local time; the
                                // other date types are parsed with the current culture's rules,
                                // then written in the target "Date format".
                                DateTime tempDate = (dataType == "Unix timestamp") ? DateTimeOffset.FromUnixTimeSeconds(long.Parse(strResponse)).LocalDateTime : DateTime.Parse(strResponse);

                                if (storeInNotes == "True")
                                    tag.Notes = addPrefix + tempDate.ToString(dateFormatPort) + addSuffix;
                                else 
                                    tag.Value = addPrefix + tempDate.ToString(dateFormatPort) + addSuffix;

                                if (isPrimaryKey == "True")
                                {
                                    elemento.TagValuesKey.Add(attributeName);
                                    elemento.TagValuesKeyOperator.Add(("LIKE".Equals(compareWith)) ? "LIKE" : "=");
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            cm.logger.Log("ERROR", "CreateTags: Exception creating the element: " + e.Message + " | " + e.StackTrace + " [ " + e.GetType().ToString() + "]");
                        }
                    }
                    else
                    {
                        //Agregar prefijo y sufijo
                        if (storeInNotes == "True")
                            tag.Notes = addPrefix + strResponse + addSuffix;
                        else if (strResponse != null)
                            tag.Value = addPrefix + strResponse + addSuffix;

                        if (isPrimaryKey == "True")
                        {
                            elemento.TagValuesKey.Add(attributeName);
                            elemento.TagValuesKeyOperator.Add(("LIKE".Equals(compareWith)) ? "LIKE" : "=");
                        }
                    }

                    tag.Tag = attributeName;
                    tagValues.Add(tag);
                    // Reassigns the same list on each pass, so the element holds every tag built
                    // so far. If no tag is built, TagValues keeps its previous value, which
                    // MakeElement handles with ??.
                    elemento.TagValues = tagValues;

                    // Records the converted cell text under its level; a level already used by an
                    // attribute throws here and the element is dropped.
                    if (!string.IsNullOrEmpty(hierarchicalLevel) && int.Parse(hierarchicalLevel) > 0)
                    {
                        tempUrl.Add(hierarchicalLevel, strResponse);
                    }
                }
                else
                {
                    // Reached when the cell was not read, which happens only when the column
                    // letter itself is null; this connection then adds no tag.
                    cm.logger.Log("ERROR", "CreateTags: The Path '" + excelPath + "' is not found for excel element with stereotype: " + tagStereotype + " for Excel Value: " + excelAttributeName);
                }
            }
            return (elemento, tempUrl);
        }
    }
}
