/*
 * Lists the vertical alignment choices; declaration order gives them the underlying values 0 to 4.
 */
namespace DrateVik
{
  public enum VertAlignment
  {
    Near,
    Center,
    Far,
    Cap,
    Baseline,
  }
}
