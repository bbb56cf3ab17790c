#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using JalreZa.Business;
using JalreZa.Serialization.Mobile;
using JalreZa.Services;
using JalreZa.Transport.Client;

#endregion

namespace JalreZa.Library.Common
{
  /// <summary>
  /// Class with static members for repository of large files.
  /// </summary>
  [Serializable()]
  public class FileRepository
  {
    #region "Nested classes"

    #region File commands

    [Serializable()]
    abstract class FileCommandBase<T> : CommandBase<T> where T : FileCommandBase<T>
    {
      #region "Properties"

      protected static readonly Business.FieldManager.IPropertyInfo<Int32> ServerFileIDProperty = RegisterProperty<Int32>(p => p.ServerFileID);
      /// <summary>
      /// Gets or sets identifier of server file that is operated by this command.
      /// </summary>
      public Int32 ServerFileID
      {
        get { return ReadProperty(ServerFileIDProperty); }
        protected set { LoadProperty(ServerFileIDProperty, value); }
      }

      #endregion

      #region "Methods"

      protected virtual void ResetMemberValues()
      {
        // Int32.MinValue marks an ID that has not been set. The derived commands reset to the same
        // kind of sentinels.
        ServerFileID = Int32.MinValue;
      }

      #endregion
      #region "Constructors"

      protected FileCommandBase() : base() { }
      protected FileCommandBase(SerializationInfo info, StreamingContext context) : base(info, context) { }

      #endregion
    }

    /// <summary>
    /// Command for chunked file upload to server storage.
    /// </summary>
    [Serializable()]
    private sealed class UploadFileCommand : FileCommandBase<UploadFileCommand>
    {
      #region "Properties"

      private static readonly Business.FieldManager.IPropertyInfo<Byte[]> FileDataProperty = RegisterProperty<Byte[]>(p => p.FileData, string.Empty, Array.Empty<Byte>());
      /// <summary>
      /// Gets or sets file content stored in <see cref="Byte()"/> array.
      /// </summary>
      public Byte[] FileData
      {
        get { return ReadProperty(FileDataProperty); }
        private set { LoadProperty(FileDataProperty, value); }
      }

      private static readonly Business.FieldManager.IPropertyInfo<Int32> FileOffsetProperty = RegisterProperty<Int32>(p => p.FileOffset);
      /// <summary>
      /// Gets or sets file chunk offset.
      /// </summary>
      public Int32 FileOffset
      {
        get { return ReadProperty(FileOffsetProperty); }
        private set { LoadProperty(FileOffsetProperty, value); }
      }

      private static readonly Business.FieldManager.IPropertyInfo<Int64> FileSizeProperty = RegisterProperty<Int64>(p => p.FileSize);
      /// <summary>
      /// Gets or sets size of file to be uploaded.
      /// </summary>
      public Int64 FileSize
      {
        get { return ReadProperty(FileSizeProperty); }
        private set { LoadProperty(FileSizeProperty, value); }
      }

      #endregion

      #region "Methods"

      protected override void ResetMemberValues()
      {
        base.ResetMemberValues();
        FileData = Array.Empty<Byte>();
        FileOffset = Int32.MinValue;
        FileSize = Int64.MinValue;
      }

      #region "static"

      /// <summary>
      /// These fields are NonSerialized, so they exist only on the client that built the command.
      /// They are read into locals before any block is sent through the DataPortal.
      /// </summary>
      [NonSerialized()]
      private String _clientFileName = String.Empty;
      [NonSerialized()]
      private Boolean _deleteClientFile = false;

      #endregion

      #endregion
      #region "Constructors"

      /// <summary>
      /// A local path is read in blocks straight from disk. A supported web address is first
      /// downloaded to a random temporary file, and that file is then read in blocks.
      /// </summary>
      private UploadFileCommand(string clientFileName, int serverFileID) : base()
      {
        // Create URI of requested file.
        var fileUri = new Uri(clientFileName);
        // Initialize properties.
        this.ServerFileID = serverFileID;
        this.FileOffset = 0;
        // Check whether local URI scheme is requested.
        if (fileUri.IsFile)
        {
          var fileInfo = new FileInfo(clientFileName);
          this._clientFileName = clientFileName;
          this.FileSize = fileInfo.Length;
        }
        else if (WebFile.IsUriSchemeSupported(fileUri))
        {
          // Retrieve info about requested file.
          var webFileInfo = new WebFileInfo(fileUri);
          // Download file.
          this._clientFileName = GetRandomTempFileName();
          // For web files the size comes from the remote info before the download. For FTP it is
          // read again from the downloaded file below, because the size reported beforehand is not
          // relied on for that scheme.
          this.FileSize = webFileInfo.Length;
          // The downloaded copy is a temporary file, so BatchExecute deletes it after the last
          // block is sent.
          this._deleteClientFile = true;
          // Any other scheme that is neither a file nor a supported web scheme leaves
          // _clientFileName empty. Opening the FileStream in BatchExecute then fails.
          WebFile.DownloadFile(fileUri, this._clientFileName);
          // Check whether FTP URI scheme is requested.
          if (fileUri.Scheme == Uri.UriSchemeFtp)
          {
            this.FileSize = new FileInfo(this._clientFileName).Length;
          }
        }
      }
      private UploadFileCommand(SerializationInfo info, StreamingContext context) : base(info, context) { }

      #endregion

      #region "Static operations"

      public static void Execute(string clientFileName, int serverFileID)
      {
        BatchExecute(new UploadFileCommand(clientFileName, serverFileID));
      }

      private static void BatchExecute(UploadFileCommand cmd)
      {
        // Retrieve client file and it's length.
        var cliFileName = cmd._clientFileName;
        var cliDeleteFile = cmd._deleteClientFile;
        var blockSize = FileStorageBlockSize;
        try
        {
          using (var file = new FileStream(cliFileName, FileMode.Open, FileAccess.Read))
          {
            // The length is cast to Int32, and offsets are Int32 too, so this loop assumes the file
            // is below Int32.MaxValue bytes. A longer file gives a wrong length after the cast.
            var fileLength = (Int32)file.Length;
            var offset = 0;
            var blockLength = 0;
            var buffer = default(Byte[]);
            // Send blocks.
            while (offset < fileLength)
            {
              // The last block is trimmed to the bytes left, so every block but the last holds
              // exactly FileStorageBlockSize bytes. Example: with a block size of 4096 and a file of
              // 10000 bytes, blocks start at offsets 0, 4096 and 8192, and the last one is 1808
              // bytes long.
              blockLength = (offset + blockSize) > fileLength ? fileLength - offset : blockSize;
              buffer = new Byte[blockLength];
              cmd.FileData = buffer;
              cmd.FileOffset = offset;
              // The offset advances by the number of bytes actually read, not by blockLength. If
              // Read returns fewer bytes, the next block starts where reading stopped, but the block
              // just sent still carries a full-length buffer whose tail is zeros.
              offset += file.Read(buffer, 0, blockLength);
              // The same command instance is sent once per block. Only FileData and FileOffset
              // change between calls, and ServerFileID and FileSize stay as the constructor set
              // them.
              DataPortal.Execute(cmd);
              GC.Collect();
            }
          }
        }
        finally
        {
          // Delete temporary file.
          if (cliDeleteFile)
          {
            // Errors while deleting the temporary copy are swallowed, so a failed delete never fails
            // an upload, and the copy is deleted after a failed upload too.
            try { File.Delete(cliFileName); }
            catch { }
          }
        }
      }

      #endregion

      #region "Server side only methods"

      protected override void DataPortalExecute()
      {
        // Try to append data to file.
        var storage = FileStorage;
        // Offset 0 marks the first block, so the server file is created only then. Every later
        // block is appended with WriteFileBlock, which means blocks must arrive in order.
        if (this.FileOffset == 0)
          storage.CreateFile(this.ServerFileID);
        storage.WriteFileBlock(this.ServerFileID, this.FileData);
        // FileOffset is zero based, so FileOffset + FileData.Length - 1 = FileSize - 1;
        if (this.FileOffset + this.FileData.Length == this.FileSize)
          storage.CloseFile(this.ServerFileID);
        // This resets the server-side copy to sentinel values after the block is written, so the
        // block data is not kept in that copy.
        ResetMemberValues();
      }

      #endregion
    }

    [Serializable()]
    private sealed class DirectUploadFileCommand : FileCommandBase<DirectUploadFileCommand>
    {
      #region "Static Properties"

      private static readonly Business.FieldManager.IPropertyInfo<Byte[]> FileDataProperty = RegisterProperty<Byte[]>(p => p.FileData, string.Empty, Array.Empty<Byte>());
      /// <summary>
      /// Gets or sets file content stored in <see cref="Byte()"/> array.
      /// </summary>
      public Byte[] FileData
      {
        get { return ReadProperty(FileDataProperty); }
        private set { LoadProperty(FileDataProperty, value); }
      }

      private static readonly Business.FieldManager.IPropertyInfo<Int32> FileOffsetProperty = RegisterProperty<Int32>(p => p.FileOffset);
      /// <summary>
      /// Gets or sets file chunk offset.
      /// </summary>
      public Int32 FileOffset
      {
        get { return ReadProperty(FileOffsetProperty); }
        private set { LoadProperty(FileOffsetProperty, value); }
      }

      private static readonly Business.FieldManager.IPropertyInfo<Int64> FileSizeProperty = RegisterProperty<Int64>(p => p.FileSize);
      /// <summary>
      /// Gets or sets size of file to be uploaded.
      /// </summary>
      public Int64 FileSize
      {
        get { return ReadProperty(FileSizeProperty); }
        private set { LoadProperty(FileSizeProperty, value); }
      }

      #endregion

      #region "Methods"

      protected override void ResetMemberValues()
      {
        base.ResetMemberValues();
        FileData = Array.Empty<Byte>();
        FileOffset = Int32.MinValue;
        FileSize = Int64.MinValue;
      }

      #endregion
      #region "Constructors"

      private DirectUploadFileCommand(Byte[] fileData, Int32 serverFileID) : base()
      {
        // Initialize properties.
        this.ServerFileID = serverFileID;
        // A null array is rejected here, before the Length read on the next line.
        this.FileData = fileData ?? throw new NullReferenceException("fileData"); 
        this.FileOffset = 0;
        this.FileSize = fileData.Length;
      }
      private DirectUploadFileCommand(string clientFileName, int serverFileID) : base()
      {
        // Create URI of requested file.
        var fileUri = new Uri(clientFileName);
        // Initialize properties.
        this.ServerFileID = serverFileID;
        // Check whether local URI scheme is requested.
        if (fileUri.IsFile)
        {
          // The whole file is read into memory, unlike UploadFileCommand, which reads from disk
          // block by block.
          this.FileData = File.ReadAllBytes(clientFileName);
        }
        else
        {
          if (WebFile.IsUriSchemeSupported(fileUri))
          {
            // If the scheme is not supported, FileData keeps its registered default of an empty
            // array. FileSize then becomes 0 and no block is sent.
            this.FileData = WebFile.ReadAllBytes(fileUri);
          }
        }
        this.FileOffset = 0;
        this.FileSize = this.FileData.Length;
      }
      private DirectUploadFileCommand(SerializationInfo info, StreamingContext context) : base(info, context) { }

      #endregion

      #region "Static operations"

      public static void Execute(byte[] fileData, int serverFileID)
      {
        BatchExecute(new DirectUploadFileCommand(fileData, serverFileID));
      }
      public static async Task ExecuteAsync(byte[] fileData, int serverFileID)
      {
        await BatchExecuteAsync(new DirectUploadFileCommand(fileData, serverFileID));
      }
      public static void Execute(string clientFileName, int serverFileID)
      {
        BatchExecute(new DirectUploadFileCommand(clientFileName, serverFileID));
      }
      public static async Task ExecuteAsync(string clientFileName, int serverFileID)
      {
        await BatchExecuteAsync(new DirectUploadFileCommand(clientFileName, serverFileID));
      }

      private static void BatchExecute(DirectUploadFileCommand cmd)
      {
        var blockSize = FileStorageBlockSize;
        var fileData = cmd.FileData;
        var length = fileData.Length;
        var offset = 0;
        var blockLength = 0;
        var buffer = default(Byte[]);
        // Send blocks.
        while (offset < length)
        {
          blockLength = (offset + blockSize) > length ? length - offset : blockSize;
          buffer = new Byte[blockLength];
          // Each block is a fresh copy of a slice of the original array. cmd.FileData is
          // overwritten here, but the local fileData still holds the full content.
          Array.Copy(fileData, offset, buffer, 0, blockLength);
          cmd.FileData = buffer;
          cmd.FileOffset = offset;
          offset += blockLength;
          DataPortal.Execute(cmd);
          GC.Collect();
        }
      }
      private static async Task BatchExecuteAsync(DirectUploadFileCommand cmd)
      {
        var blockSize = FileStorageBlockSize;
        var fileData = cmd.FileData;
        var length = fileData.Length;
        var offset = 0;
        var blockLength = 0;
        var buffer = default(Byte[]);
        // Send blocks.
        while (offset < length)
        {
          blockLength = (offset + blockSize) > length ? length - offset : blockSize;
          buffer = new Byte[blockLength];
          Array.Copy(fileData, offset, buffer, 0, blockLength);
          cmd.FileData = buffer;
          cmd.FileOffset = offset;
          offset += blockLength;
          await DataPortal.ExecuteAsync(cmd);
          GC.Collect();
        }
      }

      #endregion

      #region "Server side only methods"

      protected override void DataPortalExecute()
      {
        // Try to append data to file.
        var storage = FileStorage;
        if (this.FileOffset == 0)
          storage.CreateFile(this.ServerFileID);
        storage.WriteFileBlock(this.ServerFileID, this.FileData);
        // FileOffset is zero based, so FileOffset + FileData.Length - 1 = FileSize - 1;
        if (this.FileOffset + this.FileData.Length == this.FileSize)
          storage.CloseFile(this.ServerFileID);
        ResetMemberValues();
      }

      #endregion
    }

    /// <summary>
    /// Command for chunked file download to client storage.
    /// </summary>
    [Serializable()]
    private sealed class DownloadFileCommand : FileCommandBase<DownloadFileCommand>
    {
      #region "Properties"

      private static readonly Business.FieldManager.IPropertyInfo<Byte[]> FileDataProperty = RegisterProperty<Byte[]>(p => p.FileData, string.Empty, Array.Empty<Byte>());
      /// <summary>
      /// Gets or sets file content stored in <see cref="Byte()"/> array.
      /// </summary>
      public Byte[] FileData
      {
        get { return ReadProperty(FileDataProperty); }
        private set { LoadProperty(FileDataProperty, value); }
      }

      private static readonly Business.FieldManager.IPropertyInfo<Int32> FileOffsetProperty = RegisterProperty<Int32>(p => p.FileOffset);
      /// <summary>
      /// Gets or sets file chunk offset.
      /// </summary>
      public Int32 FileOffset
      {
        get { return ReadProperty(FileOffsetProperty); }
        private set { LoadProperty(FileOffsetProperty, value); }
      }

      private static readonly Business.FieldManager.IPropertyInfo<Int64> FileSizeProperty = RegisterProperty<Int64>(p => p.FileSize);
      /// <summary>
      /// Gets or sets size of file to be downloaded.
      /// </summary>
      public Int64 FileSize
      {
        get { return ReadProperty(FileSizeProperty); }
        private set { LoadProperty(FileSizeProperty, value); }
      }

      #endregion

      #region "Constructors"

      private DownloadFileCommand(int serverFileID) : base()
      {
        // Initialize properties.
        this.ServerFileID = serverFileID;
        this.FileOffset = 0;
        // Int64.MinValue makes the first server call read the size from storage.
        this.FileSize = Int64.MinValue;
      }
      private DownloadFileCommand(SerializationInfo info, StreamingContext context) : base(info, context) { }

      #endregion

      #region "Static operations"

      /// <summary>
      /// Downloads file from server repository to client repository.
      /// </summary>
      /// <param name="serverFileID">Identifier of the file at the server.</param>
      /// <param name="clientFileName">File name at the client.</param>
      public static void Execute(string clientFileName, int serverFileID)
      {
        var cmd = new DownloadFileCommand(serverFileID);
        BatchExecute(cmd, clientFileName);
      }

      private static void BatchExecute(DownloadFileCommand cmd, string clientFileName)
      {
        do
        {
          GC.Collect();
          cmd = DataPortal.Execute(cmd);
          // Save file block to disk.
          var fileMode = cmd.FileOffset == 0 ? FileMode.Create : FileMode.Append;
          using (var file = new FileStream(clientFileName, fileMode, FileAccess.Write))
            file.Write(cmd.FileData, 0, cmd.FileData.Length);
          // Increment file offset and clear DataPortal's local result.
          cmd.FileOffset += cmd.FileData.Length;
          cmd.FileData = Array.Empty<Byte>();
        }
          while (cmd.FileOffset < cmd.FileSize);
      }

      #endregion

      #region "Server side only methods"

      protected override void DataPortalExecute()
      {
        // Try to retrieve file size.
        var storage = FileStorage;
        // FileSize is read from storage only on the first call. After that the value travels back
        // and forth with the command, so each later call reads only the block at the current
        // offset.
        if (this.FileSize == Int64.MinValue)
          this.FileSize = storage.GetFileSize(this.ServerFileID);
        // Try to retrieve file at specified position and length.
        this.FileData = storage.ReadFileBlock(this.ServerFileID, this.FileOffset);
      }

      #endregion
    }

    [Serializable()]
    private sealed class DirectDownloadFileCommand : FileCommandBase<DirectDownloadFileCommand>
    {
      #region "Properties"

      private static readonly Business.FieldManager.IPropertyInfo<Byte[]> FileDataProperty = RegisterProperty<Byte[]>(p => p.FileData, string.Empty, Array.Empty<Byte>());
      /// <summary>
      /// Gets or sets file content stored in <see cref="Byte()"/> array.
      /// </summary>
      public Byte[] FileData
      {
        get { return ReadProperty(FileDataProperty); }
        private set { LoadProperty(FileDataProperty, value); }
      }

      #endregion

      #region "Constructors"

      private DirectDownloadFileCommand(int serverFileID) : base()
      {
        // Initialize properties.
        this.ServerFileID = serverFileID;
      }
      private DirectDownloadFileCommand(SerializationInfo info, StreamingContext context) : base(info, context) { }

      #endregion

      #region "Static operations"

      /// <summary>
      /// Returns file content identified by ID from server repository
      /// and places it to byte array.
      /// </summary>
      /// <param name="serverFileID">Identifier of the file at the server.</param>
      /// <returns><see cref="Byte()"/> containing file content.</returns>
      public static byte[] Execute(int serverFileID)
      {
        var cmd = new DirectDownloadFileCommand(serverFileID);
        // If server is the one executing, then we should not call DataPortal.
        if (ApplicationContext.ExecutionLocation == ApplicationContext.ExecutionLocations.Server)
        {
          cmd.DataPortalExecute();
        }
        else
        {
          cmd = DataPortal.Execute(cmd);
        }
        return cmd.FileData;
      }

      #endregion

      #region "Server side only methods"

      protected override void DataPortalExecute()
      {
        // Try to retrieve whole file.
        var storage = FileStorage;
        this.FileData = storage.ReadFile(this.ServerFileID);
      }

      #endregion
    }

    [Serializable()]
    private sealed class DeleteFileCommand : FileCommandBase<DeleteFileCommand>
    {
      #region "Constructors"

      private DeleteFileCommand(int serverFileID) : base()
      {
        // Initialize properties.
        this.ServerFileID = serverFileID;
      }
      private DeleteFileCommand(SerializationInfo info, StreamingContext context) : base(info, context) { }

      #endregion

      #region "Static operations"

      public static void Execute(int serverFileID)
      {
        var cmd = new DeleteFileCommand(serverFileID);
        DataPortal.Execute(cmd);
      }

      #endregion

      #region "Server side only methods"
      protected override void DataPortalExecute()
      {
        FileStorage.DeleteFile(this.ServerFileID);
      }
      #endregion
    }

    [Serializable()]
    private sealed class FileExistsCommand : FileCommandBase<FileExistsCommand>
    {
      #region "Properties"

      private static readonly Business.FieldManager.IPropertyInfo<Boolean> FileExistsProperty = RegisterProperty<Boolean>(p => p.FileExists);
      /// <summary>
      /// Gets or sets value indicating whether file exists.
      /// </summary>
      public Boolean FileExists
      {
        get { return ReadProperty(FileExistsProperty); }
        private set { LoadProperty(FileExistsProperty, value); }
      }

      #endregion

      #region "Constructors"

      private FileExistsCommand(int serverFileID) : base()
      {
        // Initialize properties.
        this.ServerFileID = serverFileID;
      }
      private FileExistsCommand(SerializationInfo info, StreamingContext context) : base(info, context) { }

      #endregion

      #region "Static operations"

      /// <summary>
      /// Returns value indicating whether file exists at the server.
      /// </summary>
      /// <param name="serverFileID">Identifier of the file at the server.</param>
      public static Boolean Execute(int serverFileID)
      {
        var cmd = new FileExistsCommand(serverFileID);
        return DataPortal.Execute(cmd).FileExists;
      }

      #endregion

      #region "Server side only methods"

      protected override void DataPortalExecute()
      {
        this.FileExists = FileStorage.FileExists(this.ServerFileID);
      }

      #endregion
    }

    #endregion

    #endregion

    #region "DataMembers & constants"

    /// <summary>
    /// Lock object for file processing.
    /// </summary>
    private static readonly object _processingFileLock = new object();
    /// <summary>
    /// Path of temporary files of process that called <see cref="GetTempPath"/> method 
    /// for first time in AppDomain.
    /// </summary>
    private static String _tempDirectory = String.Empty;

    /// <summary>
    /// The backslash is a Windows separator. Path.Combine does not treat it as a separator on other
    /// platforms.
    /// </summary>
    private static readonly String _tempRootDirectory = "Sollador\\FileRepository";
    /// <summary>
    /// Path of root directory where temporary uploads are stored.
    /// </summary>
    private static String _tempUploadDirectory = "Uploads";
    /// <summary>
    /// Temporary uploads expiration
    /// </summary>
    private static TimeSpan _tempUploadExpiration = TimeSpan.FromHours(-1);

    /// <summary>
    /// Storage of server files.
    /// </summary>
    private static IFileStorage _fileStorage;
    /// <summary>
    /// Size of block used for chunked file transfer.
    /// </summary>
    private static Int32 _fileStorageBlockSize;

    /// <summary>
    /// Queue of pending file requests to be processed.
    /// </summary>
    private static List<FileRequest> _fileRequestQueue = new List<FileRequest>();

    /// <summary>
    /// Collection of all file requests.
    /// </summary>
    private static FileRequestCollection _fileRequests = null;

    #endregion

    #region "Services handling"

    /// <summary>
    /// System-wide event handler to process next file request from <see cref="_fileRequestQueue"/>.
    /// </summary>
    public static void ProcessNext()
    {
      var fileRequest = PopRequestFromQueue();
      if (fileRequest != null)
      {
        // The handler stays attached only while this request is processed, so FileRequestChanged
        // is raised only for the request currently being processed. The finally block detaches it
        // even when the method returns early.
        fileRequest.StateChanged += FileRequest_StateChanged;
        try
        {
          // The Cancel check and the switch to Processing happen under the same lock that
          // CancelFileRequest uses. A request therefore cannot be cancelled after it has started.
          lock (_processingFileLock)
          {
            // If file request was canceled, then return without any action.
            if (fileRequest.State == FileRequestStateType.Cancel)
              return;
            // Change state of processed file request.
            fileRequest.ChangeState(FileRequestStateType.Processing);
          }
          try
          {
            switch (fileRequest.Type)
            {
              case FileRequestType.Upload:
                UploadFileCommand.Execute(fileRequest.FileName, fileRequest.FileID);
                break;
              case FileRequestType.Download:
                DownloadFileCommand.Execute(fileRequest.FileName, fileRequest.FileID);
                break;
              case FileRequestType.Delete:
                DeleteFileCommand.Execute(fileRequest.FileID);
                break;
              default:
                throw new NotImplementedException();
            }
            fileRequest.ChangeState(FileRequestStateType.Done);
          }
          catch (AggregateException ex) when (ex.InnerException != null)
          {
            fileRequest.ChangeState(FileRequestStateType.Error, ex.InnerException);
          }
          catch (Exception ex)
          {
            fileRequest.ChangeState(FileRequestStateType.Error, ex);
          }
        }
        finally
        {
          fileRequest.StateChanged -= FileRequest_StateChanged;
        }
      }
    }
    /// <summary>
    /// Gets and removes the first request from <see cref="_fileRequestQueue"/>.
    /// </summary>
    private static FileRequest PopRequestFromQueue()
    {
      // Requests are taken in FIFO order, and null means the queue is empty.
      var request = (FileRequest)null;
      if (_fileRequestQueue.Count > 0)
      {
        request = _fileRequestQueue[0];
        _fileRequestQueue.RemoveAt(0);
      }
      return request;
    }
    /// <summary>
    /// Inserts request at last position in <see cref="_fileRequestQueue"/>.
    /// </summary>
    private static void PushRequestToQueue(FileRequest fileRequest)
    {
      PushRequestToQueue(fileRequest, _fileRequestQueue.Count);
    }
    /// <summary>
    /// Inserts request at specified position to <see cref="_fileRequestQueue"/>.
    /// </summary>
    private static void PushRequestToQueue(FileRequest fileRequest, Int32 index)
    {
      // Change state of file request to pending. A request that is still queued keeps its place.
      fileRequest.ChangeState(FileRequestStateType.Pending);
      // If request is not already in queue, then add it and raise event for starting file processing.
      if (!_fileRequestQueue.Contains(fileRequest))
      {
        // Add file request to queue.
        _fileRequestQueue.Insert(index, fileRequest);
        // Start file processing.
        FileRequestAdded?.Invoke(null, EventArgs.Empty);
      }
    }

    #endregion

    #region "Static Properties & Methods"

    /// <summary>
    /// Gets value indicating whether file request queue is locked for some request and is not empty.
    /// </summary>
    public static Boolean IsFileProcessing
    {
      get { return _fileRequests.IsFileProcessing; }
    }
    /// <summary>
    /// Gets value indicating whether <see cref="_fileRequestQueue"/> contains any pending file request.
    /// </summary>
    public static Boolean IsFilePending
    {
      get { return _fileRequests.IsFilePending; }
    }
    /// <summary>
    /// Gets value indicating whether there is any error file request in <see cref="FileRequests"/>.
    /// </summary>
    public static Boolean ErrorOccured
    {
      get
      {
        foreach (var request in _fileRequests)
        {
          if (request.State == FileRequestStateType.Error)
            return true;
        }
        return false;
      }
    }

    /// <summary>
    /// Gets storage of server files.
    /// </summary>
    private static IFileStorage FileStorage
    {
      get { return _fileStorage; }
    }
    /// <summary>
    /// Gets size of block used for chunked file transfer.
    /// </summary>
    private static Int32 FileStorageBlockSize
    {
      get { return _fileStorageBlockSize; }
    }

    /// <summary>
    /// Cancels file request if it is pending.
    /// </summary>
    public static void CancelFileRequest(FileRequest fileRequest)
    {
      lock (_processingFileLock)
      {
        // Change state if request is pending.
        if (fileRequest.State == FileRequestStateType.Pending)
        {
          fileRequest.ChangeState(FileRequestStateType.Cancel);
        }
      }
    }
    public static void RestartFileRequest(FileRequest fileRequest)
    {
      if (fileRequest == null)
        throw new ArgumentNullException("fileRequest");
      lock (_processingFileLock)
      {
        // Only failed or cancelled requests can be restarted.
        if (fileRequest.State == FileRequestStateType.Error || fileRequest.State == FileRequestStateType.Cancel)
        {
          // Get positions of original request and it's preceding request.
          var fileRequestIndex = _fileRequests.IndexOf(fileRequest);
          // The request is put back behind the closest queued request that comes before it in
          // FileRequests. If no such request is queued, it goes to the front. Example: if
          // FileRequests is A, B, C, the queue holds A and C, and B is restarted, then B is
          // inserted after A.
          var precedingRequest = _fileRequestQueue.Where(i => _fileRequests.IndexOf(i) < fileRequestIndex)
            .OrderByDescending(i => _fileRequests.IndexOf(i)).FirstOrDefault();
          var restartIndex = precedingRequest != null ? _fileRequestQueue.IndexOf(precedingRequest) + 1 : 0;
          // Restart request by inserting it into queue at requested position.
          PushRequestToQueue(fileRequest, restartIndex);
        }
      }
    }

    #region "File management"

    /**
     * Class supporting file transfer uses directory 
     * path.GetTempPath() + "\_tempRootDirectory\_tempDirectory"
     */

    /// <summary>
    /// Returns path of temporary directory for files. 
    /// Path is created by combining system temporary path, root file repository directory
    /// and one random generated file.
    /// </summary>
    /// <returns>Path of temporary directory for files.</returns>
    public static string GetTempPath()
    {
      // The random folder name is chosen once per AppDomain, so every call returns the same
      // directory.
      if (String.IsNullOrEmpty(_tempDirectory))
        _tempDirectory = Path.GetRandomFileName();
      var tempPath = Path.Combine(Path.GetTempPath(), _tempRootDirectory, _tempDirectory);
      if (!Directory.Exists(tempPath))
        Directory.CreateDirectory(tempPath);
      return tempPath;
    }
    /// <summary>
    /// Returns generated unique file name in temporary directory for files.
    /// Address is formed by <see cref="GetTempPath"/>
    /// and file name that is randomly generated.
    /// </summary>
    /// <returns>File name in temporary directory for files.</returns>
    public static string GetRandomTempFileName()
    {
      return Path.Combine(GetTempPath(), Path.GetRandomFileName());
    }
    /// <summary>
    /// Returns generated unique path in temporary directory for files.
    /// Address is formed by <see cref="GetTempPath"/>
    /// and path that is randomly generated.
    /// </summary>
    /// <returns>File path in temporary directory for files.</returns>
    public static string GetRandomTempPath()
    {
      var randomTempPath = Path.Combine(GetTempPath(), Path.GetRandomFileName());
      Directory.CreateDirectory(randomTempPath);
      return randomTempPath;
    }
    internal static string GetUploadsTempPath()
    {
      var uploadsTempPath = Path.Combine(Path.GetTempPath(), _tempRootDirectory, _tempUploadDirectory);
      if (!Directory.Exists(uploadsTempPath))
        Directory.CreateDirectory(uploadsTempPath);
      return uploadsTempPath;
    }
    /// <summary>
    /// Deletes directory returned by <see cref="GetTempPath"/> method if it exists
    /// and if <see cref="_tempDirectory"/> is not null.
    /// </summary>
    public static void DeleteTempDirectory()
    {
      if (!String.IsNullOrEmpty(_tempDirectory))
      {
        // Calling GetTempPath here recreates the directory just before it is deleted. Any errors
        // are ignored.
        try { Directory.Delete(GetTempPath(), true); }
        catch { }
      }
    }
    private static void DeleteUploadsTempDirectory()
    {
      var uploadsTempPath = Path.Combine(Path.GetTempPath(), _tempRootDirectory, _tempUploadDirectory);
      // _tempUploadExpiration is negative, so the limit lies in the past. With the value of minus
      // one hour, files last written more than an hour ago are deleted.
      var creationTimeLimit = DateTime.Now.Add(_tempUploadExpiration);
      try
      {
        if (Directory.Exists(uploadsTempPath))
        {
          foreach (var uploadedFileName in Directory.GetFiles(uploadsTempPath, "*", SearchOption.AllDirectories))
          {
            var uploadedFileInfo = new FileInfo(uploadedFileName);
            if (uploadedFileInfo.LastWriteTime < creationTimeLimit)
              uploadedFileInfo.Delete();
          }
        }
      }
      catch { }
    }

    #endregion

    #region "Direct file transfer"

    /// <summary>
    /// Uploads file to database or to server storage from <paramref name="fileData"/>.
    /// </summary>
    /// <param name="fileData">File data that should be saved to file storage.</param>
    /// <param name="serverFileID">Identifier of file at server.</param>
    public static void DirectUploadFile(byte[] fileData, int serverFileID)
    {
      DirectUploadFileCommand.Execute(fileData, serverFileID);
    }
    /// <summary>
    /// Asynchronously uploads file to database or to server storage from <paramref name="fileData"/>.
    /// </summary>
    /// <param name="fileData">File data that should be uploaded.</param>
    /// <param name="serverFileID">Identifier of file at server.</param>
    public static async Task DirectUploadFileAsync(byte[] fileData, int serverFileID)
    {
      await DirectUploadFileCommand.ExecuteAsync(fileData, serverFileID);
    }
    /// <summary>
    /// Uploads file to database or to server storage by copying it from <paramref name="clientFileName"/>.
    /// </summary>
    /// <param name="clientFileName">Name of file located at client. Can be URI scheme.</param>
    /// <param name="serverFileID">Identifier of file at server.</param>
    public static void DirectUploadFile(string clientFileName, int serverFileID)
    {
      DirectUploadFileCommand.Execute(clientFileName, serverFileID);
    }
    /// <summary>
    /// Asynchronously uploads file to database or to server storage by copying it from <paramref name="clientFileName"/>.
    /// </summary>
    /// <param name="clientFileName">Name of file located at client. Can be URI scheme.</param>
    /// <param name="serverFileID">Identifier of file at server.</param>
    public static async Task DirectUploadFileAsync(string clientFileName, int serverFileID)
    {
      await DirectUploadFileCommand.ExecuteAsync(clientFileName, serverFileID);
    }
    /// <summary>
    /// Downloads file from server storage directly to memory and returns it to caller.
    /// </summary>
    /// <param name="idFile">Identifier of file at server.</param>
    public static byte[] DirectDownloadFile(int idFile)
    {
      return DirectDownloadFileCommand.Execute(idFile);
    } 

    #endregion

    #endregion

    #region Initialization & events

    static FileRepository()
    {
      // The collection is created before its CollectionChanged handler is attached at the end of
      // this constructor, so requests added after that are queued automatically.
      _fileRequests = FileRequestCollection.New();

      _fileStorage = ServiceProvider.GetService<IFileStorage>();
      // The block size comes from configuration. If it is zero, the upload loops never advance the
      // offset.
      _fileStorageBlockSize = ApplicationContext.ConfigurationManager.GetValue<Int32>("FileStorage[BlockSize]");
      // A missing IFileStorage service leaves _fileStorage null, and server-side commands then
      // fail when they use it.
      _fileStorage?.Initialize();
      // Attach event handler for deleting uploaded temporary files when AppDomain is unloaded.
      AppDomain.CurrentDomain.DomainUnload += AppDomain_DomainUnload;
      // Attach event handler for adding file request to queue of pending requests.
      _fileRequests.CollectionChanged += FileRequests_CollectionChanged;
    }

    /// <summary>
    /// Provides access to file request collection.
    /// </summary>
    public static FileRequestCollection FileRequests
    {
      get { return _fileRequests; }
    }

    /// <summary>
    /// Raised when new file request is added to <see cref="_fileRequests"/> collection.
    /// </summary>
    public static event EventHandler FileRequestAdded;
    /// <summary>
    /// Raised when state of any file request in <see cref="FileRequests"/> collection is changed.
    /// </summary>
    public static event EventHandler<FileRequestStateChangedEventArgs> FileRequestChanged;

    private static void AppDomain_DomainUnload(object sender, EventArgs e)
    {
      // Try to delete uploaded files.
      DeleteUploadsTempDirectory();
    }
    /// <summary>
    /// Raised by <see cref="_fileRequests"/> when collection is changed. We handle Add action.
    /// </summary>
    private static void FileRequests_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      // Enqueue added file requests.
      if (e.Action == NotifyCollectionChangedAction.Add)
      {
        // Only Add actions queue requests. Removing an item from the collection does not take it
        // out of the queue.
        foreach (var request in e.NewItems.OfType<FileRequest>())
          PushRequestToQueue(request);
      }
    }
    /// <summary>
    /// Raised by processed file request when state changed.
    /// </summary>
    private static void FileRequest_StateChanged(object sender, FileRequestStateChangedEventArgs e)
    {
      // Raise event for detached file request.
      if (FileRequestChanged != null)
        FileRequestChanged(sender, e);
    }

    #endregion
  }
}
