/*
 * Holds help-page link strings, one per feature area, as public static fields that are not
 * readonly, so any code can reassign them at runtime.
 */
namespace GalvoFen;

public static class HelpURL
{
    /// <summary>
    /// Every field currently holds the same address, so each help button opens the same page until
    /// a field is reassigned.
    /// </summary>
    public static string HelpMain = "https://www.docs-site.example/";
    public static string HelpSchedule = "https://www.docs-site.example/";
    public static string HelpScheduleAdd = "https://www.docs-site.example/";
    public static string HelpScheduleFun = "https://www.docs-site.example/";
    public static string HelpScheduleFunAdd = "https://www.docs-site.example/";
    public static string HelpScheduleSetting = "https://www.docs-site.example/";
    public static string HelpScheduleNormPicker = "https://www.docs-site.example/";
    public static string HelpTimeLinerAutoTask = "https://www.docs-site.example/";
    public static string HelpTimeLinerRenameGroupTask = "https://www.docs-site.example/";
    public static string HelpTimeSetting = "https://www.docs-site.example/";
    public static string HelpEstimate = "https://www.docs-site.example/";
    public static string HelpClash = "https://www.docs-site.example/";
    public static string HelpSearch = "https://www.docs-site.example/";
    public static string HelpProperty = "https://www.docs-site.example/";
    public static string HelpSet = "https://www.docs-site.example/";
}
