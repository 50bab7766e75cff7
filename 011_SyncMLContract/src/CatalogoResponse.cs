namespace SyncMLContract
{
    /// <summary>
    /// Answer of the update server for the regional catalogue; IsSilent tells whether the update
    /// may be installed without the user looking at it first.
    /// </summary>
    public class CatalogoResponse : UpdaterResponse
    {
        private const string CATALOGUE_TYPE_SUFFIX = "_ctlg";

        public bool IsSilent { get; set; }

        /// <summary>
        /// The install options for the payload received. As for the catalogue read from the INI
        /// file, "tables" and "elenco_tabelle" keep their own name as type and every other table
        /// uses its "_ctlg" class.
        /// </summary>
        public override OptionSync GenerateSyncOption()
        {
            OptionSync opts = base.GenerateSyncOption();
            if (!"tables".Equals(this.TableName) && !"elenco_tabelle".Equals(this.TableName))
                opts.SetType(this.TableName + CATALOGUE_TYPE_SUFFIX);
            else
                opts.SetType(this.TableName);
            return opts;
        }
    }
}
