/*
 * Lists five sides a synchronization runs as, including refresh-only and alert variants.
 */
namespace SyncMLLibCommon
{
    public enum SyncSide { CLIENT, CLIENT_REFRESH_ONLY, SERVER, SERVER_REFRESH_ONLY, SERVER_ALERT };
}
