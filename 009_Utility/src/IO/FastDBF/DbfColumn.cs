using System;

namespace Utility.IO.FastDBF
{
    /// <summary>
    /// Una colonna di un file DBF (dBASE III): nome (al più 10 caratteri), tipo, larghezza in byte
    /// e cifre decimali.
    /// </summary>
    public class DbfColumn
    {
        public enum DbfColumnType
        {
            Character,
            Number,
            Date,
            Boolean
        }

        public string Name { get; private set; }
        public DbfColumnType ColumnType { get; private set; }
        public int Length { get; private set; }
        public int DecimalCount { get; private set; }

        public DbfColumn(string name, DbfColumnType type, int length, int decimals)
        {
            if (string.IsNullOrEmpty(name) || name.Length > 10)
                throw new ArgumentException("Il nome di una colonna DBF va da 1 a 10 caratteri: " + name, "name");
            if (type == DbfColumnType.Date)
                length = 8;
            else if (type == DbfColumnType.Boolean)
                length = 1;
            if (length < 1 || length > 254)
                throw new ArgumentOutOfRangeException("length", "Larghezza della colonna " + name + " fuori da 1-254: " + length);

            Name = name;
            ColumnType = type;
            Length = length;
            DecimalCount = type == DbfColumnType.Number ? decimals : 0;
        }

        /// <summary>
        /// Il carattere del tipo nel descrittore del campo.
        /// </summary>
        public char TypeChar
        {
            get
            {
                switch (ColumnType)
                {
                    case DbfColumnType.Number: return 'N';
                    case DbfColumnType.Date: return 'D';
                    case DbfColumnType.Boolean: return 'L';
                    default: return 'C';
                }
            }
        }
    }
}
