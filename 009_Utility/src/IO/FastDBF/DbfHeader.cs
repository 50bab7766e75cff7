using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Utility.IO.FastDBF
{
    /// <summary>
    /// Header of a DBF file: the columns and the record count. Columns can be added
    /// only before the first record is written.
    /// </summary>
    public class DbfHeader
    {
        private readonly List<DbfColumn> columns = new List<DbfColumn>();

        public IList<DbfColumn> Columns { get { return columns.AsReadOnly(); } }
        public int RecordCount { get; internal set; }
        internal bool Locked { get; set; }

        public void AddColumn(DbfColumn column)
        {
            if (Locked)
                throw new InvalidOperationException("Colonne non modificabili dopo la scrittura del primo record");
            columns.Add(column);
        }

        /// <summary>
        /// Length of a record: the deletion flag plus the column widths.
        /// </summary>
        public int RecordLength
        {
            get
            {
                int length = 1;
                foreach (DbfColumn c in columns)
                    length += c.Length;
                return length;
            }
        }

        public int HeaderLength
        {
            get { return 32 + 32 * columns.Count + 1; }
        }

        /// <summary>
        /// Writes the header and the field descriptors (dBASE III, Windows ANSI codepage).
        /// </summary>
        internal void Write(Stream stream, Encoding encoding)
        {
            BinaryWriter writer = new BinaryWriter(stream);
            DateTime today = DateTime.Today;
            writer.Write((byte)0x03);
            writer.Write((byte)(today.Year - 1900));
            writer.Write((byte)today.Month);
            writer.Write((byte)today.Day);
            writer.Write(RecordCount);
            writer.Write((short)HeaderLength);
            writer.Write((short)RecordLength);
            writer.Write(new byte[17]);
            writer.Write((byte)0x03); // language driver: Windows ANSI (1252)
            writer.Write(new byte[2]);

            foreach (DbfColumn c in columns)
            {
                byte[] name = new byte[11];
                byte[] ascii = Encoding.ASCII.GetBytes(c.Name.ToUpperInvariant());
                Array.Copy(ascii, name, ascii.Length);
                writer.Write(name);
                writer.Write((byte)c.TypeChar);
                writer.Write(new byte[4]);
                writer.Write((byte)c.Length);
                writer.Write((byte)c.DecimalCount);
                writer.Write(new byte[14]);
            }
            writer.Write((byte)0x0D);
            writer.Flush();
        }
    }
}
