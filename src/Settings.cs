namespace Definer
{
    public class Settings
    {
        public bool AlwaysSaveBackup { get; set; } = false;
        // Relative to the saved file's folder unless absolute.
        public string BackupLocation { get; set; } = "Backup";
    }
}
