namespace DrateVik
{
  public enum HorzAlignment
  {
    Near,
    Center,
    Far,
    Left,
    Right,
  }
}
