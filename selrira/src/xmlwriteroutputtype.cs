/*
 * Defines a two-valued enum: row as 0 and col as 1.
 */
namespace selrira
{

  public enum xmlwriteroutputtype
  {
    row = 0,
    col = 1
  }

}
