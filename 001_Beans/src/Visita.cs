/*
 * Holds one record's data as a plain mutable object: identifiers, dates, type values, notes, a
 * quantity and external codes. Each value sits behind a get/set property with no validation,
 * conversion or side effects, so whatever a caller assigns is returned unchanged.
 */
using Beans.Interface;
using System;

namespace Beans
{
    public class Visita
    {
        /// <summary>
        /// Reference values such as this one stay null until assigned, so readers must check for
        /// null before use.
        /// </summary>
        private IIdMw idpaziente;
        public IIdMw IdPaziente
        {
            get { return idpaziente; }
            set { idpaziente = value; }
        }

        private string idprestazioneOvisita;
        public string IdPrestazioneOvisita
        {
            get { return idprestazioneOvisita; }
            set { idprestazioneOvisita = value; }
        }

        /// <summary>
        /// A DateTime field that is never assigned reads as DateTime.MinValue, so an unset date
        /// cannot be told apart from a real one by a null check.
        /// </summary>
        DateTime dataeffettuazione;
        public DateTime DataEffettuazione
        {
            get { return dataeffettuazione; }
            set { dataeffettuazione = value; }
        }

        DateTime dataAutorizzazione;
        public DateTime DataAutorizzazione
        {
            get { return dataAutorizzazione; }
            set { dataAutorizzazione = value; }
        }

        Tipologia tipologia;
        public Tipologia Tipologia
        {
            get { return tipologia; }
            set { tipologia = value; }
        }


        TipoDiagnosi tipodiagnosi;
        public TipoDiagnosi TipoDiagnosi
        {
            get { return tipodiagnosi; }
            set { tipodiagnosi = value; }
        }

        string tipocontatto;
        public string TipoContatto
        {
            get { return tipocontatto; }
            set { tipocontatto = value; }
        }

        string nota;
        public string Nota
        {
            get { return nota; }
            set { nota = value; }
        }

        string nome;
        public string NomePrestazione
        {
            get { return nome; }
            set { nome = value; }
        }

        /// <summary>
        /// Starts at 0 and accepts any int, including negative values.
        /// </summary>
        int quantita;
        public int Quantita
        {
            get { return quantita; }
            set { quantita = value; }
        }

        #region _718Folder
        /// <summary>
        /// This auto-property starts as null, unlike the three strings at the end of the class,
        /// which start empty.
        /// </summary>
        public string Icd9Diagnosi
        {
            get; set;
        }

        DateTime dataAggiornamento;
        public DateTime DataAggiornamento
        {
            get { return dataAggiornamento; }
            set { dataAggiornamento = value; }
        }

        IIdMw idMedico;
        public IIdMw IdMedico
        {
            get { return idMedico; }
            set { idMedico = value; }
        }
        /// <summary>
        /// These accessors can use fields declared further down because member order inside a class
        /// does not matter.
        /// </summary>
        public string CodiceEsterno { get => _codiceEsterno; set => _codiceEsterno = value; }

        public string Id { get => _id; set => _id = value; }
        public string IdEsterno { get => _idEsterno; set => _idEsterno = value; }

        /// <summary>
        /// These start as string.Empty, so reading them before assignment gives "" rather than
        /// null; the setters still accept null.
        /// </summary>
        string _id = string.Empty;
        string _codiceEsterno = string.Empty;
        string _idEsterno = string.Empty;


        #endregion
    }
}
