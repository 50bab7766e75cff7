namespace MilleBridge.Queue
{
    /// <summary>
    /// Contratto della coda dei consumer (app_queue_c), implementato da QueueConsumerDao.
    /// </summary>
    public interface IQueueConsumerDao
    {
    }
}
