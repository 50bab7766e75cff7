using System;
using Beans.Abstract;

namespace Beans
{
    /// <summary>
    /// A synchronization load test: how many users, how many threads and from which
    /// workstation.
    /// </summary>
    public class SyncTuningTest : AbstractPropertyBean
    {
        public int Id { get; set; }
        public DateTime? DateStart { get; set; }
        public DateTime? DateEnd { get; set; }
        public int TotalUsers { get; set; }
        public int ConcurrentThreads { get; set; }
        public string IpPostazioneTest { get; set; }
    }

    /// <summary>
    /// A user involved in a test, with the backend it synchronizes on.
    /// </summary>
    public class SyncTuningUser : AbstractPropertyBean
    {
        public string Id { get; set; }
        public int Test_id { get; set; }
        public string Userid { get; set; }
        public string Nome { get; set; }
        public string Cognome { get; set; }
        public string Cf { get; set; }
        public string Backend_ip_address { get; set; }
        public string Backend_db_name { get; set; }
        public string Backend_port_number { get; set; }
        public int TotPazienti { get; set; }
        public DateTime? DateStart { get; set; }
        public DateTime? DateEnd { get; set; }
    }

    /// <summary>
    /// The times measured for a patient in a test (milliseconds).
    /// </summary>
    public class SyncTuningPatient
    {
        public string Id { get; set; }
        public int Test_id { get; set; }
        public string Userid { get; set; }
        public string Patientid { get; set; }
        public string Nome { get; set; }
        public string Cognome { get; set; }
        public string Cf { get; set; }
        public long Get_token_db_time { get; set; }
        public long Get_patient_db_time { get; set; }
        public long Get_token_service_time { get; set; }
        public long Get_patient_service_time { get; set; }
        public string Message { get; set; }
    }
}
