/*
 * Holds one DBF row as text, with one slot per header column. The indexer's setter passes each
 * value through Check, which rewrites Number columns with a fixed number of decimals and rejects
 * values that don't parse, have too many decimals or are too long; Clear resets every slot to
 * null.
 */
using System;
using System.Globalization;

namespace Utility.IO.FastDBF
{
    /// <summary>
    /// A record of a DBF file: the column values as text, by index.
    /// </summary>
    public class DbfRecord
    {
        private readonly DbfHeader header;
        private string[] values;

        /// <summary>
        /// With AllowDecimalTruncate a number with more decimals than the column allows is
        /// rounded; otherwise it is an error.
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
            // An index at or past the end gives null instead of throwing.
            return index < values.Length ? values[index] : null;
        }

        private string Check(DbfColumn column, string value)
        {
            // Null values and non-Number columns are stored as given, with no length check.
            if (value == null || column.ColumnType != DbfColumn.DbfColumnType.Number)
                return value;

            decimal number;
            if (!decimal.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                throw new FormatException("Valore non numerico per la colonna " + column.Name + ": " + value);

            // For example, "3.14159" with DecimalCount 2 becomes 3.14, which differs from the
            // input, so it is kept only when AllowDecimalTruncate is set; it is then written as
            // "3.14".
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
