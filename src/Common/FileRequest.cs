using System;
using JalreZa.Business;

namespace JalreZa.Library.Common
{
  /// <summary>
  /// Values start at 1, so a default of zero is not a valid state; ExceptionReportRequestStateType
  /// starts at 0 instead and the two must not be cast into each other.
  /// </summary>
  public enum FileRequestStateType
  {
    Pending = 1,
    Processing = 2,
    Done = 3,
    Error = 4,
    Cancel = 5
  }

  public enum FileRequestType
  {
    Upload = 1,
    Download = 2,
    Delete = 3
  }

  /// <summary>
  /// Represents a file copying request between client and server.
  /// </summary>
  [Serializable]
  public class FileRequest : BusinessBase<FileRequest>
  {
    /// <summary>
    /// Exceptions are not carried when the request is serialized; StateNote keeps the message text
    /// across that boundary.
    /// </summary>
    [NonSerialized]
    private Exception _stateException;
    private bool _openFileWhenFinished = false;
    private FileRequestType _type = FileRequestType.Upload;
    private FileRequestStateType _state = FileRequestStateType.Pending;
    private string _stateNote = string.Empty;
    private string _fileName = string.Empty;
    /// <summary>
    /// int.MinValue marks "no file"; FileSystemStorage rejects this value when composing a path.
    /// </summary>
    private int _fileID = int.MinValue;
    private DateTime _createDate = DateTime.MinValue;

    #region Properties

    /// <summary>
    /// Gets the request type.
    /// </summary>
    public FileRequestType Type
    {
      get => _type;
    }

    /// <summary>
    /// Gets the state of this request.
    /// </summary>
    public FileRequestStateType State
    {
      get => _state;
      private set
      {
        if (_state != value)
        {
          _state = value;
          OnPropertyChanged("State");
        }
      }
    }

    /// <summary>
    /// Gets the state note.
    /// </summary>
    public string StateNote
    {
      get => _stateNote;
      private set
      {
        if (value == null)
          value = string.Empty;

        if (_stateNote != value)
        {
          _stateNote = value;
          OnPropertyChanged("StateNote");
        }
      }
    }

    /// <summary>
    /// Gets the state exception details.
    /// </summary>
    public Exception StateException
    {
      get => _stateException;
      private set { _stateException = value; }
    }

    /// <summary>
    /// Gets the name of the file.
    /// </summary>
    public string FileName
    {
      get => _fileName;
    }

    /// <summary>
    /// Gets the document ID.
    /// </summary>
    public int FileID
    {
      get => _fileID;
    }

    /// <summary>
    /// Gets or sets a value indicating if the file should be opened when the request is done.
    /// </summary>
    public bool OpenFileWhenFinished
    {
      get => _openFileWhenFinished;
      set { _openFileWhenFinished = value; }
    }

    /// <summary>
    /// Gets the create date.
    /// </summary>
    public DateTime CreateDate
    {
      get => _createDate;
    }

    #endregion

    #region Events

    internal event EventHandler<FileRequestStateChangedEventArgs> StateChanged;

    #endregion

    #region Methods

    internal void ChangeState(FileRequestStateType state)
    {
      ChangeState(state, null);
    }

    internal void ChangeState(FileRequestStateType state, Exception stateException)
    {
      // State and note are set before StateChanged fires, so handlers read the new values.
      State = state;
      StateNote = stateException == null ? string.Empty : stateException.Message;
      StateException = stateException;

      if (StateChanged != null)
        StateChanged(this, new FileRequestStateChangedEventArgs(State));

      // The file is opened only for a Done state that exists on disk; Process.Start runs on the
      // calling thread after the event handlers.
      if (OpenFileWhenFinished && System.IO.File.Exists(FileName) && State == FileRequestStateType.Done)
        System.Diagnostics.Process.Start(FileName);
    }

    protected override void OnPropertyChanged(string propertyName)
    {
      // On a background thread, notices are posted through the owning collection's AsyncOperation
      // so bound listeners get them on its context. A request without that collection as Parent
      // raises them directly.
      if (System.Threading.Thread.CurrentThread.IsBackground && (Parent as FileRequestCollection)?.NotifyOperation != null)
        (Parent as FileRequestCollection).NotifyOperation.Post(OnPropertyChangedCallback, propertyName);
      else
        base.OnPropertyChanged(propertyName);
    }

    /// <summary>
    /// Runs on the posted context and raises the notice there.
    /// </summary>
    private void OnPropertyChangedCallback(object state)
    {
      base.OnPropertyChanged(state as string);
    }

    #endregion

    #region Factory Methods

    internal static FileRequest New(Criteria criteria)
    {
      var item = new FileRequest();
      item.Create(criteria);
      return item;
    }

    private FileRequest()
    {
    }

    private void Create(Criteria criteria)
    {
      _fileID = criteria.FileID;
      _fileName = criteria.FileName;
      _type = criteria.Type;
      // Local time, taken when the request is created rather than when it is processed.
      _createDate = DateTime.Now;
    }

    #endregion

    #region Criteria

    /// <summary>
    /// This is an nested class that denotes the search and selection criteria for File Request.
    /// </summary>
    [Serializable]
    public sealed class Criteria : CriteriaBase<Criteria>
    {
      private int _fileID = int.MinValue;
      private string _fileName = string.Empty;
      private FileRequestType _type = FileRequestType.Upload;

      public int FileID
      {
        get => _fileID;
      }

      public string FileName
      {
        get => _fileName;
      }

      public FileRequestType Type
      {
        get => _type;
      }

      /// <summary>
      /// The direction argument becomes the request Type.
      /// </summary>
      public Criteria(int fileID, string fileName, FileRequestType direction)
      {
        _fileID = fileID;
        _fileName = fileName;
        _type = direction;
      }
    }

    #endregion
  }
}
