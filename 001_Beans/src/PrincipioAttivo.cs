/*
 * A plain holder pairing an active ingredient code with its description; neither string is
 * validated.
 */
namespace Beans
{
    /// <summary>Active ingredient: code, description.</summary>
    public class PrincipioAttivo
    {
        public string CodicePrincipioAttivo { get; set; }
        public string Descrizione { get; set; }
    }
}
