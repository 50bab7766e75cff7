namespace SyncMLContract
{
    /// <summary>
    /// Reply carried in SyncMLBody.Result. No code of this project reads a member of it.
    /// </summary>
    public class SyncMLResponse
    {
    }
}
