using System;
using Beans.Abstract;

namespace Beans
{
    /// <summary>
    /// Riga di app_queue: una prescrizione passata da un utente (SenderId) a un altro
    /// (ReceiverId). Gli id utente sono quelli della colonna, in chiaro; PatientId può essere in
    /// chiaro (22 caratteri) o esadecimale.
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
    /// Riga di app_queue_c, la coda dei messaggi in uscita (mail, SMS, invii ai servizi). Blob è
    /// salvato in Base64; UserIdMw è salvato nella forma esadecimale.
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
    /// Riga di response_history: una risposta ricevuta per la voce di coda Parent.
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
    /// Riga di sync_queue. Status, Direction, Type e SubType sono le lettere delle colonne
    /// (per esempio Status "N" nuova, "P" in lavorazione); UserId e PatientId sono nella forma
    /// esadecimale. TimeLast e DateUpd fanno da data di invisibilità della riga.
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
    /// Chiave di un paziente da sincronizzare (pazienti.codice; userid resta vuoto).
    /// </summary>
    public class PatientKey
    {
        public string codice { get; set; }
        public string userid { get; set; }
    }

    /// <summary>
    /// Conflitto di sincronizzazione: una riga della tabella è stata modificata nel database
    /// (DbTimeLast) dopo il rilascio del gettone (TimeRilascio) e insieme dall'applicazione
    /// (AppTimeLast, più recente).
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
    /// Una colonna dello schema di una tabella (information_schema.columns): nome, tipo,
    /// lunghezza massima (0 se la colonna non ne ha) e se ammette NULL.
    /// </summary>
    public class SchemaField
    {
        public string Name { get; set; }
        public string DataType { get; set; }
        public int length { get; set; }
        public bool Nullable { get; set; }
    }
}
