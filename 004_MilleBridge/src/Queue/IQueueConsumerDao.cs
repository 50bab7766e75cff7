namespace MilleBridge.Queue
{
    /// <summary>
    /// Contract of the consumer queue (app_queue_c), implemented by QueueConsumerDao.
    /// </summary>
    public interface IQueueConsumerDao
    {
    }
}
