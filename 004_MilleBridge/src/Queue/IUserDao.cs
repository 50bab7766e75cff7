namespace MilleBridge.Queue
{
    /// <summary>
    /// Contract of the access to users (users table), implemented by AdoUserDao.
    /// </summary>
    public interface IUserDao
    {
    }
}
