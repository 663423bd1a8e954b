/*
 * Holds one numbered part of a document: its in-memory content stream, plus the name, path,
 * length, Base64 MD5 and upload target of its encrypted form.
 */
using ExtUtils;
using System;
using System.IO;
using System.Xml.Serialization;
using System.Security.Cryptography;

namespace JPKSend
{
  internal class JPKDocumentPart : IDisposable
  {
    public int Index { get; set; }
    public MemoryStream PartFileStream { get; set; }
    public string EncryptedFileName { get; set; }
    public string EncryptedFilePath { get; set; }
    public long EncryptedContentLength { get; set; }
    public string EncryptedMd5ChecksumBase64 { get; set; }
    public string BlobName { get; set; }
    public string UrlToSend { get; set; }

    /// <summary>
    /// Releases only the content stream and then clears it, so a second Dispose call does nothing.
    /// </summary>
    public void Dispose ()
    {
      if ( this.PartFileStream != null )
      {
        this.PartFileStream.Dispose();
        this.PartFileStream = null;
      }
    }
  }
}
