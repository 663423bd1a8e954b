namespace JPKSend
{
  /// <summary>
  /// Bytes plus an optional name and content type for one part of a multipart upload. The shorter
  /// constructors leave the missing values null.
  /// </summary>
  public class FileParameter
  {
    public byte[] File { get; private set; } // raw file data
    public string FileName { get; private set; } // used by multi-part form data for field name
    public string ContentType { get; private set; } // image/jpg, text/plain

    public FileParameter(byte[] file) : this(file, null) { }
    public FileParameter(byte[] file, string filename) : this(file, filename, null) { }
    public FileParameter(byte[] file, string filename, string contentType)
    {
      File = file;
      FileName = filename;
      ContentType = contentType;
    }
  }
}
