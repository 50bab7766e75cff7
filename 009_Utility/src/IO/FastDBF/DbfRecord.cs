using System;
using System.Globalization;

namespace Utility.IO.FastDBF
{
    /// <summary>
    /// Un record di un file DBF: i valori delle colonne come testo, per indice.
    /// </summary>
    public class DbfRecord
    {
        private readonly DbfHeader header;
        private string[] values;

        /// <summary>
        /// Con AllowDecimalTruncate un numero con più decimali di quelli della colonna viene
        /// arrotondato; altrimenti è un errore.
        /// </summary>
        public bool AllowDecimalTruncate { get; set; }

        public DbfRecord(DbfHeader header)
        {
            this.header = header;
            values = new string[header.Columns.Count];
        }

        public string this[int index]
        {
            get { return values[index]; }
            set
            {
                DbfColumn column = header.Columns[index];
                values[index] = Check(column, value);
            }
        }

        public void Clear()
        {
            values = new string[header.Columns.Count];
        }

        internal string GetValue(int index)
        {
            return index < values.Length ? values[index] : null;
        }

        private string Check(DbfColumn column, string value)
        {
            if (value == null || column.ColumnType != DbfColumn.DbfColumnType.Number)
                return value;

            decimal number;
            if (!decimal.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                throw new FormatException("Valore non numerico per la colonna " + column.Name + ": " + value);

            decimal rounded = Math.Round(number, column.DecimalCount);
            if (rounded != number && !AllowDecimalTruncate)
                throw new FormatException("Troppi decimali per la colonna " + column.Name + ": " + value);

            string text = rounded.ToString("F" + column.DecimalCount, CultureInfo.InvariantCulture);
            if (text.Length > column.Length)
                throw new FormatException("Numero troppo lungo per la colonna " + column.Name + ": " + value);
            return text;
        }
    }
}
