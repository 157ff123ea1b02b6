using System.Configuration;

/// <summary>
/// The program's settings; the log goes to a file beside the program.
/// </summary>
public sealed class Settings : ApplicationSettingsBase
{
    private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

    public static Settings Default
    {
        get { return defaultInstance; }
    }

    [UserScopedSetting]
    [DefaultSettingValue("FileSearch.log")]
    public string LogFilePath
    {
        get { return (string)this["LogFilePath"]; }
    }

    [UserScopedSetting]
    [DefaultSettingValue("True")]
    public bool LogEnabled
    {
        get { return (bool)this["LogEnabled"]; }
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool DetailedLog
    {
        get { return (bool)this["DetailedLog"]; }
    }
}
