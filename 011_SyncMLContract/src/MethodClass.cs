namespace SyncMLContract
{
    /// <summary>
    /// Class of the method a SyncML body calls (SyncMLBody.MClass). The values are those of the
    /// sync service; no code of this project names one.
    /// </summary>
    public enum MethodClass
    {
    }
}
