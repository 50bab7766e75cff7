namespace SyncMLContract
{
    /// <summary>
    /// Credential of a SyncML header; for md5 Data is "user:password".
    /// </summary>
    public class SyncMLHCred
    {
        public SyncMLHCredType Type { get; set; }
        public string Data { get; set; }
    }
}
