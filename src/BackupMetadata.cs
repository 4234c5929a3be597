namespace VHDBuilder;

/// <summary>
/// Metadata of a backup, carried by BackupComboItem
/// </summary>
class BackupMetadata
{
}
