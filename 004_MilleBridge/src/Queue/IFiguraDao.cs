namespace MilleBridge.Queue
{
    /// <summary>
    /// Contratto dell'accesso alle figure (tabella figure), implementato da AdoFiguraDao.
    /// </summary>
    public interface IFiguraDao
    {
    }
}
