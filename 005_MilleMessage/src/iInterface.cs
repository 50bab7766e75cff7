using System.Runtime.InteropServices;

namespace MilleMessage
{
    /// <summary>
    /// COM interface of the user message module: the methods the host program calls on the
    /// MilleMessage form (which exposes it with ClassInterfaceType.None).
    /// </summary>
    [ComVisible(true)]
    [Guid("D9C051BC-6F88-47B2-A168-D4F0DEBE5788")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface iInterface
    {
        /// <summary>
        /// Shows the form as modeless (not topmost).
        /// </summary>
        void Show();

        /// <summary>
        /// Shows the form and waits for it to close (or for the first click), processing messages.
        /// </summary>
        /// <param name="btnText">Text of the OK button</param>
        void ShowUntilDisposed(string btnText);

        /// <summary>
        /// True if the user ticked "Non mostrare più".
        /// </summary>
        bool IsRequestedToHideThisMessage();

        /// <summary>
        /// Action to run after the form closes (e.g. "doUpdate").
        /// </summary>
        string GetEventualPostAction();
    }
}
