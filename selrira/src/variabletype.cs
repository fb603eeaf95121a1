namespace selrira
{

  /// <summary>
  /// Whether a variable is continuous or integer. type_cont is zero, the default value.
  /// </summary>
  public enum variabletype
  {
    /// <summary>
    /// Is a continuous variable.
    /// </summary>
    type_cont = 0,
    /// <summary>
    /// Is an integer variable.
    /// </summary>
    type_int = 1
  }

}
