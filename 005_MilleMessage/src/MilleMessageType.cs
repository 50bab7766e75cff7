/*
 * Kinds of message the MilleMessage form can show. Members ending in ___1, ___2 and ___3 are the
 * pages of one multi-page message, handled by the matching SetPage switch.
 */
namespace MilleMessage
{
    public enum MilleMessageType
    {
        SAMPLE_WITH_TITLE,
        SAMPLE_WITHOUT_TITLE,

        #region INFO
        
        INFO_CONN_SYNC_VERSIONS_NOT_OK,
        INFO_CONN_SYNC_VERSIONS_NOT_OK_REMOTE_MILLESERVERVERSION_SLIDES,
        INFO_CONN_SYNC_MILLESERVERVERSION_NOT_OK,
        INFO_CONN_SYNC_MILLESERVERVERSION_NOT_OK_REMOTE_MILLESERVERVERSION_SLIDES,
        INFO_SERVIZI_COOP_ASYNC_INACTIVE,

        #endregion

        #region MULTI INFO

        MULTI_INFO_CERTIFICATE_SELECTION___1,
        MULTI_INFO_CERTIFICATE_SELECTION___2,
        MULTI_INFO_CERTIFICATE_SELECTION___3,

        MULTI_INFO_DEMO___1,
        MULTI_INFO_DEMO___2,
        MULTI_INFO_DEMO___3,

        #endregion
    }
}
