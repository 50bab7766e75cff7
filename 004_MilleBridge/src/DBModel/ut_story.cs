/*
 * Row shape pairing a user name and id with update and last-time timestamps.
 */
using System;

namespace MilleBridge.DBModel
{
	public class ut_story
	{
		public String nomeuser { get; set; }
		public String userid { get; set; }
		public DateTime data_upd { get; set; }
		public DateTime time_last { get; set; }
	}
}
