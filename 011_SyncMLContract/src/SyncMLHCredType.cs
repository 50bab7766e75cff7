namespace SyncMLContract
{
    /// <summary>
    /// Kind of credential in a SyncML header: none, or md5 with "user:password" as data.
    /// </summary>
    public enum SyncMLHCredType
    {
        none,
        md5
    }
}
