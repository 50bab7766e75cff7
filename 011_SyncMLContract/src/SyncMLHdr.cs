namespace SyncMLContract
{
    /// <summary>
    /// Header of a SyncML message: source and target, protocol and DTD versions, credential.
    /// </summary>
    public class SyncMLHdr
    {
        public string Source { get; set; }
        public string Target { get; set; }
        public string VerProt { get; set; }
        public string VerDTD { get; set; }
        public SyncMLHCred Credential { get; set; }
    }
}
