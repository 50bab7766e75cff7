/*
 * Row shape for tab_cap: an Int32 id_cap and ten string columns, several in pairs such as comu_cap
 * with com2_cap and topo_cap with top2_cap.
 */
using System;

namespace MilleBridge.DBModel
{
	public class tab_cap
	{
		public Int32 id_cap { get; set; }
		public String prov_cap { get; set; }
		public String comu_cap { get; set; }
		public String com2_cap { get; set; }
		public String fraz_cap { get; set; }
		public String fra2_cap { get; set; }
		public String topo_cap { get; set; }
		public String top2_cap { get; set; }
		public String dugt_cap { get; set; }
		public String nciv_cap { get; set; }
		public String capi_cap { get; set; }
	}
}
