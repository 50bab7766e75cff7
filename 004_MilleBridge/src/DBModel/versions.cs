/*
 * Row shape holding locale_id with its version_es and version_mw strings.
 */
namespace MilleBridge.DBModel
{
    public class versions
    {
        public string locale_id { get; set; }
        public string version_es { get; set; }
        public string version_mw { get; set; }
    }
}
