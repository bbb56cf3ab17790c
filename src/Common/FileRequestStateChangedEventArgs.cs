/*
 * Carries the request state that was current when FileRequest.ChangeState raised StateChanged,
 * fixed at construction.
 */
using System;

namespace JalreZa.Library.Common
{
  public class FileRequestStateChangedEventArgs : EventArgs
  {
    private FileRequestStateType _state = FileRequestStateType.Pending;

    public FileRequestStateType State
    {
      get => _state;
    }

    public FileRequestStateChangedEventArgs(FileRequestStateType state)
    {
      _state = state;
    }
  }
}
