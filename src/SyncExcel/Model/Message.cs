/*
 * Base for the message models; MessageType says which of the four modes a message carries.
 */
namespace SyncExcel.Model
{
    public class Message
    {
        public enum Mode
        {
            GET_PARAMETERS = 0,
            GET_PARAMETERS_RESULT = 1,
            GET_PARAMETERS_LOGPULLER = 2,
            SET_EXECUTION_TIME = 3
        }
        public Mode MessageType { get; set; }
    }
}
