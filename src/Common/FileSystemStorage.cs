using System;
using System.IO;
using System.Globalization;

namespace JalreZa.Library.Common
{
  /// <summary>
  /// Physical file storage on file system.
  /// </summary>
  public sealed class FileSystemStorage : IFileStorage
  {
    private string _temporaryLocation;

    /// <summary>
    /// Bytes per block read by ReadFileBlock; it must be positive and is set only by Initialize.
    /// </summary>
    public int BlockSize { get; private set; }

    public string Location { get; private set; }

    /// <summary>
    /// Resolved on first use and cached; a null or empty result is asked for again on the next
    /// read.
    /// </summary>
    private string TemporaryLocation
    {
      get
      {
        if (string.IsNullOrEmpty(_temporaryLocation))
        {
          _temporaryLocation = FileRepository.GetUploadsTempPath();
        }

        return _temporaryLocation;
      }
    }

    #region IFileStorage Implementation

    /// <summary>
    /// Initializes storage.
    /// </summary>
    public void Initialize()
    {
      // Obtain the block size from configuration file
      BlockSize = ApplicationContext.ConfigurationManager.GetValue<int>("FileStorage[BlockSize]");

      // Obtain file storage location from configuration file
      Location = ApplicationContext.ConfigurationManager.GetValue<string>("FileStorage[Location]");
    }

    /// <summary>
    /// Closes the file.
    /// </summary>
    /// <param name="idFile">The ID of the file.</param>
    public void CloseFile(int idFile)
    {
      // Finishing an upload moves the .tmp file into Location as .bin; Move throws if the .bin
      // already exists.
      var fileName = GetServerFileName(idFile);
      System.IO.File.Move(GetServerFileName(idFile, true), fileName);
    }

    /// <summary>
    /// Creates the file.
    /// </summary>
    /// <param name="idFile">The ID of the file.</param>
    public void CreateFile(int idFile)
    {
      // Starts an empty temporary file, so a later block append begins at zero bytes.
      System.IO.File.WriteAllBytes(GetServerFileName(idFile, true), new byte[0]);
    }

    /// <summary>
    /// Deletes the file from server.
    /// </summary>
    /// <param name="idFile">The ID of the file.</param>
    public void DeleteFile(int idFile)
    {
      var fileName = GetServerFileName(idFile);
      if (System.IO.File.Exists(fileName))
      {
        System.IO.File.Delete(fileName);
      }
    }

    /// <summary>
    /// Returns true if specified file exists on disk.
    /// </summary>
    /// <param name="idFile">The ID of the file.</param>
    public bool FileExists(int idFile)
    {
      return System.IO.File.Exists(GetServerFileName(idFile));
    }

    /// <summary>
    /// Gets the file length.
    /// </summary>
    /// <param name="idFile">The ID of the file.</param>
    public long GetFileSize(int idFile)
    {
      var fileInfo = new System.IO.FileInfo(GetServerFileName(idFile));
      return fileInfo.Length;
    }

    /// <summary>
    /// Reads the whole file from server.
    /// </summary>
    /// <param name="idFile">The ID of the file.</param>
    /// <returns>Byte array.</returns>
    public byte[] ReadFile(int idFile)
    {
      return System.IO.File.ReadAllBytes(GetServerFileName(idFile));
    }

    /// <summary>
    /// Reads one block of data.
    /// </summary>
    /// <param name="idFile">The ID of the file.</param>
    /// <param name="offset">Byte range start index.</param>
    public byte[] ReadFileBlock(int idFile, int offset)
    {
      var fileName = GetServerFileName(idFile);
      using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
      {
        int length = (int)stream.Length;
        // The last block is shortened: with a size of 10000, a BlockSize of 4096 and an offset of
        // 8192, 1808 bytes are read. An offset past the end gives a negative length and the array
        // allocation throws.
        int dataToRead = ((offset + BlockSize) > length ? (length - offset) : BlockSize);
        var data = new byte[dataToRead];
        stream.Seek(offset, SeekOrigin.Begin);
        stream.Read(data, 0, dataToRead);
        return data;
      }
    }

    /// <summary>
    /// Writes whole file to server.
    /// </summary>
    /// <param name="idFile">The ID of the file.</param>
    /// <param name="data">File data.</param>
    public void WriteFile(int idFile, byte[] data)
    {
      // Writes straight to the final .bin, skipping the temporary file and CloseFile.
      System.IO.File.WriteAllBytes(GetServerFileName(idFile), data);
    }

    /// <summary>
    /// Writes one block of data.
    /// </summary>
    /// <param name="idFile">The ID of the file.</param>
    /// <param name="data">File data.</param>
    public void WriteFileBlock(int idFile, byte[] data)
    {
      // Blocks append in call order, so callers must send them in sequence; appending works only
      // between CreateFile and CloseFile.
      var fileName = GetServerFileName(idFile, true);
      using (var stream = new FileStream(fileName, FileMode.Append, FileAccess.Write))
      {
        stream.Write(data, 0, data.Length);
      }
    }

    #endregion

    #region Local Methods

    /// <summary>
    /// Composes document file name in file storage.
    /// </summary>
    /// <param name="idFile">Document ID.</param>
    private string GetServerFileName(int idFile)
    {
      return GetServerFileName(idFile, false);
    }

    /// <summary>
    /// Composes document file name in file storage.
    /// </summary>
    /// <param name="idFile">Document ID.</param>
    private string GetServerFileName(int idFile, bool temporary)
    {
      // int.MinValue is the "no file" marker used by FileRequest.
      if (idFile == int.MinValue)
      {
        throw new ArgumentException("idFile");
      }

      var directory = temporary ? TemporaryLocation : Location;
      var extension = temporary ? ".tmp" : ".bin";
      // Invariant culture keeps the name fixed across locales, for example 42 becomes "42.bin" or
      // "42.tmp".
      var fileName = idFile.ToString("G0", System.Globalization.CultureInfo.InvariantCulture) + extension;

      return Path.Combine(directory, fileName);
    }

    #endregion
  }
}
