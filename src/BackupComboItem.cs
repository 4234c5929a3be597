namespace VHDBuilder;

/// <summary>
/// Backup combo item for easier binding and cleanliness
/// </summary>
class BackupComboItem
{
    /// <summary>
    /// Backing metadata field
    /// </summary>
    public BackupMetadata Metadata { get; set; }
    /// <summary>
    /// Defaults to empty so ToString never returns null; the list shows this text, not the type
    /// name.
    /// </summary>
    public string DisplayText { get; set; } = "";

    /// <summary>
    /// Display override
    /// </summary>
    public override string ToString() => DisplayText;
}
