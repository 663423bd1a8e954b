using System;
using System.IO;

namespace XAdES
{
    /// <summary>
    /// The temporary file handed to the user's own signing application; deleted on Dispose.
    /// </summary>
    public class ExternalSignData : IDisposable
    {
        public string FileName { get; private set; }
        public byte[] SignedDocumentRaw { get; set; }

        public ExternalSignData()
        {
            FileName = Path.Combine(Path.GetTempPath(), "JPK_metadane_" + Guid.NewGuid().ToString("N") + ".xml");
        }

        public void Dispose()
        {
            if (File.Exists(FileName))
            {
                File.Delete(FileName);
            }
        }
    }
}
