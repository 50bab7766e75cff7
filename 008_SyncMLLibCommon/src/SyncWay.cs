/*
 * Lists three sync directions: one way, two way, and slow two way.
 */
namespace SyncMLLibCommon
{
    public enum SyncWay { ONE_WAY, TWO_WAY, TWO_WAY_SLOW };
}
