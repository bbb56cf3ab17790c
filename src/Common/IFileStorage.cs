using System;

namespace JalreZa.Library.Common
{
  /// <summary>
  /// Block transfer follows CreateFile, then WriteFileBlock repeated, then CloseFile; reads address
  /// only the finished file.
  /// </summary>
  public interface IFileStorage
  {
    /// <summary>
    /// Closes the file.
    /// </summary>
    /// <param name="idFile">The ID of the file.</param>
    void CloseFile(int idFile);

    /// <summary>
    /// Creates the file.
    /// </summary>
    /// <param name="idFile">The ID of the file.</param>
    void CreateFile(int idFile);

    /// <summary>
    /// Deletes the file from server.
    /// </summary>
    /// <param name="idFile">The ID of the file.</param>
    void DeleteFile(int idFile);

    /// <summary>
    /// Returns true if specified file exists on disk.
    /// </summary>
    /// <param name="idFile">The ID of the file.</param>
    bool FileExists(int idFile);

    /// <summary>
    /// Gets the file length.
    /// </summary>
    /// <param name="idFile">The ID of the file.</param>
    long GetFileSize(int idFile);

    /// <summary>
    /// Initializes storage.
    /// </summary>
    void Initialize();

    /// <summary>
    /// Reads the whole file from server.
    /// </summary>
    /// <param name="idFile">The ID of the file.</param>
    /// <returns>Byte array.</returns>
    byte[] ReadFile(int idFile);

    /// <summary>
    /// Reads one block of data.
    /// </summary>
    /// <param name="idFile">The ID of the file.</param>
    /// <param name="offset">Byte range start index.</param>
    byte[] ReadFileBlock(int idFile, int offset);

    /// <summary>
    /// Writes whole file to server.
    /// </summary>
    /// <param name="idFile">The ID of the file.</param>
    /// <param name="data">File data.</param>
    void WriteFile(int idFile, byte[] data);

    /// <summary>
    /// Writes one block of data.
    /// </summary>
    /// <param name="idFile">The ID of the file.</param>
    /// <param name="data">File data.</param>
    void WriteFileBlock(int idFile, byte[] data);
  }
}
