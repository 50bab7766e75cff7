using System.Collections.Generic;
using System.Data;
using Beans;

namespace MilleBridge.Queue
{
    /// <summary>
    /// Contratto della coda delle prescrizioni (app_queue), implementato da AdoQueueDao.
    /// </summary>
    public interface IQueueDao
    {
        /// <summary>
        /// Aggiorna della riga queueRow solo le colonne indicate, con il loro DbType.
        /// </summary>
        QueueRow Update(QueueRow queueRow, Dictionary<string, DbType> columns);
    }
}
