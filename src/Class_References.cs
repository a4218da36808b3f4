/*
 * Holds settings and flags as static properties shared by the windows, pages and backup code,
 * mostly filled from registry values as the main window and auto-run page start, plus the
 * parameterless delegate their static events use.
 */
namespace ZalvoZa
{
    public delegate void EventHandler();

    public class Class_References
    {
        public static string SQLinstance { get; set; }
        public static string AutorunStatus { get; set; }
        public static string BackupSets { get; set; }
        public static string BackupMonths { get; set; }
        public static string BackupDBtype { get; set; }
        public static string Instance_Login { get; set; }
        public static string Instance_PW { get; set; }
        public static string BackupLocation { get; set; }
        public static bool USBbackup { get; set; }
        public static bool DialogFlowDocExist { get; set; }
        public static bool UpdateChk { get; set; }
        public static bool update_OK { get; set; }
        public static bool Cancel_close { get; set; }
    }
}
