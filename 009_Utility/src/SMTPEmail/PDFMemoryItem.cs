using System.IO;

namespace Utility.SMTPEmail
{
    /// <summary>
    /// Un allegato in memoria (tipicamente un PDF) con il nome del file con cui allegarlo.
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
