using SQLite;

namespace CallAgent.Core.Models;

/// <summary>
/// One key/value setting stored in the database; saving a key again replaces its value.
/// </summary>
public class AppSetting
{
    [PrimaryKey]
    public string Key { get; set; } = string.Empty;
    public string? Value { get; set; }
}
