/*
 * Keeps the list of file requests and, when a change comes from a background thread, raises its
 * change notices on the context of NotifyOperation. Each FileRequest reads NotifyOperation through
 * its Parent, so setting it on the collection also routes its items' property notices. Whenever
 * the list or an item changes, IsFileProcessing and IsFilePending are announced again, since both
 * are worked out by scanning the items rather than stored.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Collections.Specialized;
using System.ComponentModel;
using JalreZa.Business;

namespace JalreZa.Library.Common
{
  /// <summary>
  /// File Request List
  /// </summary>
  [Serializable]
  public class FileRequestCollection : BusinessListBase<FileRequestCollection, FileRequest>
  {
    /// <summary>
    /// Not serialized, so a deserialized collection has no operation and raises every notice
    /// directly until one is set again.
    /// </summary>
    [NonSerialized]
    private AsyncOperation _notifyOperation = null;

    /// <summary>
    /// Gets or sets the notification operation.
    /// </summary>
    public AsyncOperation NotifyOperation
    {
      get { return _notifyOperation; }
      set { _notifyOperation = value; }
    }

    /// <summary>
    /// Adds new request to the collection.
    /// </summary>
    public FileRequest AddNew(int fileID, string fileName, FileRequestType fileDirection)
    {
      // The new request starts Pending with its CreateDate stamped; adding it raises the
      // collection change that announces both state flags again.
      var item = FileRequest.New(new FileRequest.Criteria(fileID, fileName, fileDirection));
      Add(item);
      return item;
    }

    public bool IsFileProcessing
    {
      get
      {
        // Stops at the first Processing item; an empty list gives false.
        foreach (var item in this)
        {
          if (item.State == FileRequestStateType.Processing)
            return true;
        }

        return false;
      }
    }

    public bool IsFilePending
    {
      get
      {
        foreach (var item in this)
        {
          if (item.State == FileRequestStateType.Pending)
            return true;
        }

        return false;
      }
    }

    /// <summary>
    /// A change inside an item arrives here, and both flags are announced again because they depend
    /// on item states.
    /// </summary>
    protected override void OnChildChanged(ChildChangedEventArgs e)
    {
      base.OnChildChanged(e);

      if (e.ChildObject is FileRequest)
      {
        OnPropertyChanged("IsFileProcessing");
        OnPropertyChanged("IsFilePending");
      }
    }

    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
      if (System.Threading.Thread.CurrentThread.IsBackground && _notifyOperation != null)
        _notifyOperation.Post(OnCollectionChangedCallback, e);
      else
        base.OnCollectionChanged(e);

      // Move is left out because reordering cannot change either flag.
      switch (e.Action)
      {
        case NotifyCollectionChangedAction.Add:
        case NotifyCollectionChangedAction.Remove:
        case NotifyCollectionChangedAction.Replace:
        case NotifyCollectionChangedAction.Reset:
          OnPropertyChanged("IsFileProcessing");
          OnPropertyChanged("IsFilePending");
          break;
      }
    }

    private void OnCollectionChangedCallback(object state)
    {
      base.OnCollectionChanged(state as NotifyCollectionChangedEventArgs);
    }

    protected override void OnPropertyChanged(string propertyName)
    {
      if (System.Threading.Thread.CurrentThread.IsBackground && _notifyOperation != null)
        _notifyOperation.Post(OnPropertyChangedCallback, propertyName);
      else
        base.OnPropertyChanged(propertyName);
    }

    private void OnPropertyChangedCallback(object state)
    {
      base.OnPropertyChanged(state as string);
    }

    #region Factory Methods

    internal static FileRequestCollection New()
    {
      return new FileRequestCollection();
    }

    private FileRequestCollection()
    { /* Require use of factory methods */
    }

    #endregion
  }
}
