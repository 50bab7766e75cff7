namespace MilleBridge.Queue
{
    /// <summary>
    /// Contract of the access to figures (figure table), implemented by AdoFiguraDao.
    /// </summary>
    public interface IFiguraDao
    {
    }
}
