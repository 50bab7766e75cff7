namespace MilleBridge.Queue
{
    /// <summary>
    /// Contratto dell'accesso agli utenti (tabella users), implementato da AdoUserDao.
    /// </summary>
    public interface IUserDao
    {
    }
}
