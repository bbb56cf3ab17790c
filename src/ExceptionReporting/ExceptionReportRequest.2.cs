/*
 * States of an exception report request and isolation kinds; numbering starts at zero.
 */
namespace JalreZa.Library.ExceptionReporting
{
  public enum ExceptionReportRequestStateType
  {
    Pending = 0,
    Processing = 1,
    Done = 2,
    Error = 3,
    Cancel = 4
  }

  public enum IsolationType
  {
    None = 0,
    Application = 1
  }
}
