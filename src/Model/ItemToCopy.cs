namespace VelmeVex.Model
{
    /// <summary>
    /// A queued copy in the file-transfer tab; a null directory means the pane's current one.
    /// </summary>
    public class ItemToCopy
    {
        public FileTransferItem Item { get; set; }
        public string SourceDir { get; set; }
        public Env SourceEnv { get; set; }
        public string TargetDir { get; set; }
        public Env TargetEnv { get; set; }
    }
}
