namespace VHDBuilder;

// Simple options holder
public class Options
{
    // The type of backup
    public BackupType BackupType { get; set; }

    // The source drive
    public string SourceDrive { get; set; } = "C:\\";

    // The output path
    public string OutputPath { get; set; } = "";

    // The client name
    public string ClientName { get; set; } = "";

    // The parent VHD if one is provided
    public string ParentVhd { get; set; } = "";

    // The format of the VHD (VHD or VHDX)
    public string Format { get; set; } = "VHDX";

    // Whether or not to create a bootable VHD
    public bool Bootable { get; set; }

    // Whether or not to use VSS
    public bool UseVSS { get; set; } = true;

    // Whether or not to verify the backup after creation
    public bool Verify { get; set; }

    // The disk number (-1 by default)
    public int DiskNumber { get; set; } = -1;

    // Whether or not to show help
    public bool ShowHelp { get; set; }

    // Optional network username for copying to network shares
    public string? NetworkUsername { get; set; }

    // Optional network password for copying to network shares
    public string? NetworkPassword { get; set; }
}
