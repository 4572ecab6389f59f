/*
 * Lists the polyline modes; declaration order gives them the underlying values 0 to 2.
 */
namespace DrateVik
{
  public enum PolylineModes { Polyline, LWPolyline, None }


}
