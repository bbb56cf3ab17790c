namespace JalreZa.Library.Monitor
{
  /// <summary>
  /// Represents the data stored inside the application context (current thread session).
  /// </summary>
  public enum ApplicationContextDataType
  {
    /// <summary>
    /// Values name the slots stored in the current thread session.
    /// </summary>
    Dials = 0,
    PeristerStatementLogItems = 1
  }
}
