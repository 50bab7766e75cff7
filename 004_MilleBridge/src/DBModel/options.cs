/*
 * Row shape for an option name and value, scoped by region and version id.
 */
namespace MilleBridge.DBModel
{
    public class options
    {
        public string id_regione { get; set; }
        public string option_name { get; set; }
        public string version_id { get; set; }
        public string option_value { get; set; }
    }
}
