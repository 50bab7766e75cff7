using System.IO;

namespace Utility.SMTPEmail
{
    /// <summary>
    /// An in-memory attachment (usually a PDF) with the file name to attach it under.
    /// </summary>
    public class PDFMemoryItem
    {
        public MemoryStream Stream { get; set; }
        public string FileName { get; set; }

        public PDFMemoryItem()
        {
        }

        public PDFMemoryItem(MemoryStream stream, string fileName)
        {
            Stream = stream;
            FileName = fileName;
        }
    }
}
