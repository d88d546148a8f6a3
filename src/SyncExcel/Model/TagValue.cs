/*
 * A single tagged value on an Element: its tag name, value and notes.
 */
namespace SyncExcel.Model
{
    public class TagValue
    {
        public string Tag { get; set; }
        public string Value { get; set; }
        public string Notes { get; set; }
    }
}
