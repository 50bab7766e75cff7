using System;
using Beans.Abstract;

namespace Beans
{
    /// <summary>
    /// Row of app_queue: a prescription passed from one user (SenderId) to another
    /// (ReceiverId). The user ids are those of the column, in clear; PatientId can be in
    /// clear (22 characters) or hexadecimal.
    /// </summary>
    public class QueueRow : AbstractPropertyBean
    {
        public string Id { get; set; }
        public string SenderId { get; set; }
        public string ReceiverId { get; set; }
        public string PatientId { get; set; }
        public string PrescriptionId { get; set; }
        public PrescriptionStatus Status { get; set; }
        public string DataExt { get; set; }
        public string DataInt { get; set; }
        public string PrintBuffer { get; set; }
        public string Iup { get; set; }
        public string Nre { get; set; }
        public string Nrbe { get; set; }
        public string Note { get; set; }
        public string Info { get; set; }
        public string DataSetVersion { get; set; }
        public string ProjectName { get; set; }
        public DateTime DateUpd { get; set; }
        public DateTime TimeLast { get; set; }
        public DateTime DataPrescrizione { get; set; }
        public string ConcessoSSN { get; set; }
        public string TitolareCF { get; set; }
        public string TitolareNome { get; set; }
        public bool Printed { get; set; }
        public bool PrintedBySender { get; set; }
    }

    /// <summary>
    /// Row of app_queue_c, the outgoing message queue (mail, SMS, submissions to services). Blob is
    /// stored in Base64; UserIdMw is stored in hexadecimal form.
    /// </summary>
    public class QueueEntry
    {
        public string Id { get; set; }
        public string Data { get; set; }
        public string Response { get; set; }
        public string MailAddress { get; set; }
        public string MobileNumber { get; set; }
        public string Status { get; set; }
        public string CertificateName { get; set; }
        public byte[] Blob { get; set; }
        public string Protocol { get; set; }
        public string RecordType { get; set; }
        public string Subtype { get; set; }
        public IdMwUser UserIdMw { get; set; }
        public string PrescriptionId { get; set; }
        public string DataSend { get; set; }
        public string ProjectName { get; set; }
        public DateTime? DateUpd { get; set; }
        public DateTime? DateSend { get; set; }
        public DateTime? DateIns { get; set; }
    }

    /// <summary>
    /// Row of response_history: a response received for the queue entry Parent.
    /// </summary>
    public class ResponseHistoryEntry
    {
        public string Id { get; set; }
        public string Parent { get; set; }
        public string Response { get; set; }
        public string Status { get; set; }
        public DateTime? DateUpd { get; set; }
    }

    /// <summary>
    /// Row of sync_queue. Status, Direction, Type and SubType are the column letters
    /// (e.g. Status "N" new, "P" in progress); UserId and PatientId are in hexadecimal
    /// form. TimeLast and DateUpd serve as the row's invisibility date.
    /// </summary>
    public class SyncQueue : AbstractPropertyBean
    {
        public string Id { get; set; }
        public string UserId { get; set; }
        public string PatientId { get; set; }
        public string Direction { get; set; }
        public string Buffer { get; set; }
        public string Type { get; set; }
        public string SubType { get; set; }
        public string Status { get; set; }
        public DateTime DateUpd { get; set; }
        public DateTime TimeLast { get; set; }
    }

    /// <summary>
    /// Key of a patient to synchronize (pazienti.codice; userid stays empty).
    /// </summary>
    public class PatientKey
    {
        public string codice { get; set; }
        public string userid { get; set; }
    }

    /// <summary>
    /// Synchronization conflict: a row of the table was changed in the database
    /// (DbTimeLast) after the token was released (TimeRilascio) and also by the application
    /// (AppTimeLast, more recent).
    /// </summary>
    public class Conflict
    {
        public Conflict(string tableName, DateTime dbTimeLast, DateTime appTimeLast, DateTime timeRilascio)
        {
            TableName = tableName;
            DbTimeLast = dbTimeLast;
            AppTimeLast = appTimeLast;
            TimeRilascio = timeRilascio;
        }

        public string TableName { get; private set; }
        public DateTime DbTimeLast { get; private set; }
        public DateTime AppTimeLast { get; private set; }
        public DateTime TimeRilascio { get; private set; }
    }

    /// <summary>
    /// A column of a table schema (information_schema.columns): name, type,
    /// maximum length (0 if the column has none) and whether it allows NULL.
    /// </summary>
    public class SchemaField
    {
        public string Name { get; set; }
        public string DataType { get; set; }
        public int length { get; set; }
        public bool Nullable { get; set; }
    }
}
