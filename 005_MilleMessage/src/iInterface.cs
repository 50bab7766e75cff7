using System.Runtime.InteropServices;

namespace MilleMessage
{
    /// <summary>
    /// Interfaccia COM del modulo messaggi utente: i metodi che il programma ospite chiama sulla
    /// maschera MilleMessage (che la espone con ClassInterfaceType.None).
    /// </summary>
    [ComVisible(true)]
    [Guid("D9C051BC-6F88-47B2-A168-D4F0DEBE5788")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface iInterface
    {
        /// <summary>
        /// Mostra la maschera non modale (non in primo piano).
        /// </summary>
        void Show();

        /// <summary>
        /// Mostra la maschera e attende la chiusura (o il primo click) elaborando i messaggi.
        /// </summary>
        /// <param name="btnText">Testo del tasto OK</param>
        void ShowUntilDisposed(string btnText);

        /// <summary>
        /// True se l'utente ha spuntato "Non mostrare più".
        /// </summary>
        bool IsRequestedToHideThisMessage();

        /// <summary>
        /// Azione da eseguire dopo la chiusura della maschera (es. "doUpdate").
        /// </summary>
        string GetEventualPostAction();
    }
}
