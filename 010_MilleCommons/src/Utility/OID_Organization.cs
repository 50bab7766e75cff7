namespace Eu.Teltaza.MilleCommons.Utility
{
    /// <summary>
    /// OID (identificativi di oggetto HL7) dell'organizzazione. ROOT è la radice italiana HL7
    /// 2.16.840.1.113883.2.9, sotto la quale stanno gli OID dei documenti che il programma compone;
    /// serve anche come identità del server per ricavare le chiavi delle credenziali cifrate.
    /// </summary>
    public sealed class OID_Organization
    {
        public static readonly OID_Organization ROOT = new OID_Organization("2.16.840.1.113883.2.9");

        private readonly string oid;

        private OID_Organization(string oid)
        {
            this.oid = oid;
        }

        public string GetOid()
        {
            return oid;
        }

        public override string ToString()
        {
            return oid;
        }
    }
}
