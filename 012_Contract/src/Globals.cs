namespace Elvetia.Millewin.Contract
{
    /// <summary>
    /// Shared references set by the host program at startup.
    /// </summary>
    public static class Globals
    {
        /// <summary>
        /// Host instance; null until the host sets it.
        /// </summary>
        public static IMillewin Millewin { get; set; }
    }
}
