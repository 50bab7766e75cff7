namespace SyncMLContract
{
    /// <summary>
    /// Answer of the update server for the PharmaBook drug tables. For Get.do, Base64Data holds
    /// the address of the payload, which the caller downloads and puts back in Base64Data before
    /// calling GenerateSyncOption; the row type is the table's "_upd" class.
    /// </summary>
    public class PharmaBookResponse : UpdaterResponse
    {
        public bool IsSilent { get; set; }
    }
}
