using System;
using System.IO;
using System.Text;

namespace Utility.IO.FastDBF
{
    /// <summary>
    /// Writes a DBF file (dBASE III): open the file, define the columns in Header,
    /// write the records; Close updates the record count in the header and ends the file
    /// with the end marker (0x1A). Texts are written in the given encoding (e.g. 1252).
    /// </summary>
    public class DbfFile
    {
        private readonly Encoding encoding;
        private FileStream stream;
        private bool headerWritten;

        public DbfHeader Header { get; private set; }

        public DbfFile(Encoding encoding)
        {
            this.encoding = encoding;
            Header = new DbfHeader();
        }

        public void Open(string path, FileMode mode)
        {
            stream = new FileStream(path, mode, FileAccess.ReadWrite);
            headerWritten = false;
        }

        /// <summary>
        /// Appends the record; with clearRecordAfterWrite clears its values for reuse.
        /// </summary>
        public void Write(DbfRecord record, bool clearRecordAfterWrite)
        {
            EnsureHeader();

            byte[] data = new byte[Header.RecordLength];
            for (int i = 0; i < data.Length; i++)
                data[i] = (byte)' ';

            int offset = 1;
            for (int i = 0; i < Header.Columns.Count; i++)
            {
                DbfColumn column = Header.Columns[i];
                string value = record.GetValue(i) ?? string.Empty;
                byte[] bytes = encoding.GetBytes(value);
                int count = Math.Min(bytes.Length, column.Length);
                // numbers right-aligned, the rest left-aligned; texts that are too long are truncated
                int start = column.ColumnType == DbfColumn.DbfColumnType.Number ? offset + column.Length - count : offset;
                Array.Copy(bytes, 0, data, start, count);
                offset += column.Length;
            }

            stream.Seek(0, SeekOrigin.End);
            stream.Write(data, 0, data.Length);
            Header.RecordCount++;

            if (clearRecordAfterWrite)
                record.Clear();
        }

        public void Close()
        {
            if (stream == null)
                return;

            try
            {
                EnsureHeader();
                stream.Seek(0, SeekOrigin.End);
                stream.WriteByte(0x1A);
                // rewrites the header with the final record count
                stream.Seek(0, SeekOrigin.Begin);
                Header.Write(stream, encoding);
                stream.Flush();
            }
            finally
            {
                stream.Dispose();
                stream = null;
            }
        }

        private void EnsureHeader()
        {
            if (stream == null)
                throw new InvalidOperationException("File DBF non aperto");
            if (headerWritten)
                return;

            Header.Locked = true;
            stream.SetLength(0);
            Header.Write(stream, encoding);
            headerWritten = true;
        }
    }
}
