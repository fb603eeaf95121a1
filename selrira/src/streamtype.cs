namespace selrira
{

  /// <summary>
  /// Channel a piece of text is written to. Numbering is explicit and starts at zero with log.
  /// </summary>
  public enum streamtype
  {
    /// <summary>
    /// Log stream.
    /// </summary>
    log = 0,
    /// <summary>
    /// The message stream.
    /// </summary>
    msg = 1,
    /// <summary>
    /// Error stream.
    /// </summary>
    err = 2,
    /// <summary>
    /// Warning messages.
    /// </summary>
    wrn = 3
  }

}
