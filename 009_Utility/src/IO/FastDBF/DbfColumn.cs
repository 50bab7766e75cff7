using System;

namespace Utility.IO.FastDBF
{
    /// <summary>
    /// A column of a DBF file (dBASE III): name (at most 10 characters), type, width in bytes
    /// and decimal digits.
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
            // Date and Boolean widths are fixed at 8 and 1 bytes, so whatever length the caller
            // passes for them is ignored and never fails the range check.
            if (type == DbfColumnType.Date)
                length = 8;
            else if (type == DbfColumnType.Boolean)
                length = 1;
            // The width must fit in the single byte of the field descriptor, within 1 to 254.
            if (length < 1 || length > 254)
                throw new ArgumentOutOfRangeException("length", "Larghezza della colonna " + name + " fuori da 1-254: " + length);

            Name = name;
            ColumnType = type;
            Length = length;
            // Decimals are kept only for Number columns; every other type stores 0.
            DecimalCount = type == DbfColumnType.Number ? decimals : 0;
        }

        /// <summary>
        /// The type character in the field descriptor.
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
                    // Character and any unlisted type map to 'C'.
                    default: return 'C';
                }
            }
        }
    }
}
