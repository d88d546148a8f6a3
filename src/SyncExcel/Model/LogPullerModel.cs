/*
 * JSON payload published by LogPuller, carrying the log zip as a hex string.
 */
namespace SyncExcel.Model
{
    public class LogPullerModel
    {
        public int ElementObjID { get; set; }
        public string ModuleName { get; set; }
        public string BinContent { get; set; }
    }
}
