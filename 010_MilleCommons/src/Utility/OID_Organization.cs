namespace Eu.Teltaza.MilleCommons.Utility
{
    /// <summary>
    /// OIDs (HL7 object identifiers) of the organization. ROOT is the Italian HL7 root
    /// 2.16.840.1.113883.2.9, under which sit the OIDs of the documents the program builds;
    /// it is also the server identity from which the keys of encrypted credentials are derived.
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
