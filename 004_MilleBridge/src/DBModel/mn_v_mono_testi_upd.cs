namespace MilleBridge.DBModel
{
    /// <summary>
    /// Questo bean ha lo scopo di renderizzare il json 
    /// </summary>
    public class mn_v_mono_testi_upd : mn_v_mono_testi, IUpdater
    {
        /// <summary>
        /// Operation id carried with each row alongside the inherited view columns.
        /// </summary>
        public string id_operazione { get; set; }
    }
}
