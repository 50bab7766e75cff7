namespace MilleBridge.DBModel
{
    /// <summary>
    /// Questo bean ha lo scopo di solo renderizzare il json
    /// </summary>
    public class mn_v_interazioni_upd : mn_v_interazioni, IUpdater
    {

        /// <summary>
        /// Operation id carried with each row alongside the inherited view columns.
        /// </summary>
        public string id_operazione { get; set; }
    }
}
