using System.Collections.Generic;

namespace Beans
{
    /// <summary>
    /// Bean that tracks changes (Impegnativa, RigaImpegnativa): only a Modified object
    /// is written back. The properties set their field with Imposta.
    /// </summary>
    public abstract class Modificabile
    {
        /// <summary>When true, every change to a field marks the object as Modified.</summary>
        private bool registra;

        protected Modificabile(bool registra)
        {
            this.registra = registra;
        }

        /// <summary>
        /// Starts tracking changes: the code loading data from the database calls it after
        /// assigning them, so the values read don't count as changes.
        /// </summary>
        public void EnableRegister()
        {
            registra = true;
        }

        /// <summary>True if a field changed while tracking was active.</summary>
        public bool Modified { get; private set; }

        protected void Imposta<T>(ref T campo, T valore)
        {
            if (registra && !EqualityComparer<T>.Default.Equals(campo, valore))
            {
                Modified = true;
            }
            campo = valore;
        }
    }
}
