namespace selrira
{

  /// <summary>
  /// Status of a constraint or variable relative to the basis and its bounds. Values are explicit
  /// integers, so keep each number fixed; unk (0) is what an unset field holds.
  /// </summary>
  public enum stakey
  {
    /// <summary>
    /// Unknown status.
    /// </summary>
    unk = 0,
    /// <summary>
    /// The constraint or variable is in the basis.
    /// </summary>
    bas = 1,
    /// <summary>
    /// The constraint or variable is super basic.
    /// </summary>
    supbas = 2,
    /// <summary>
    /// The constraint or variable is at its lower bound.
    /// </summary>
    low = 3,
    /// <summary>
    /// The constraint or variable is at its upper bound.
    /// </summary>
    upr = 4,
    /// <summary>
    /// The constraint or variable is fixed.
    /// </summary>
    fix = 5,
    /// <summary>
    /// The constraint or variable is infeasible in the bounds.
    /// </summary>
    inf = 6
  }

}
