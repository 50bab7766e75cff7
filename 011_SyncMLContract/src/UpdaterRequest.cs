using System;

namespace SyncMLContract
{
    /// <summary>
    /// Body of the updater's posts (VerifyVersion.do, Get.do): region, installed version, the
    /// table asked for and the newest update date already held.
    /// </summary>
    public class UpdaterRequest
    {
        public string CodiceRegione { get; set; }
        public string Version { get; set; }
        public string TableName { get; set; }
        public DateTime MaxDate { get; set; }
    }
}
