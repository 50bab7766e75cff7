using System.Collections.Generic;
using System.Data;
using Beans;

namespace MilleBridge.Queue
{
    /// <summary>
    /// Contract of the prescription queue (app_queue), implemented by AdoQueueDao.
    /// </summary>
    public interface IQueueDao
    {
        /// <summary>
        /// Updates only the given columns of the queueRow row, with their DbType.
        /// </summary>
        QueueRow Update(QueueRow queueRow, Dictionary<string, DbType> columns);
    }
}
