/*
 * Lists four kinds of sync operation: DELETE, GET, GET_DELETED_PATIENT and PUT.
 */
namespace SyncMLLibCommon
{
    public enum SyncMethod
    {
        DELETE, GET, GET_DELETED_PATIENT, PUT
    };
}
