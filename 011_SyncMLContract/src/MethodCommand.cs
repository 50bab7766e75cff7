namespace SyncMLContract
{
    /// <summary>
    /// Command of the method a SyncML body calls (SyncMLBody.MCommand). The values are those of
    /// the sync service; no code of this project names one.
    /// </summary>
    public enum MethodCommand
    {
    }
}
