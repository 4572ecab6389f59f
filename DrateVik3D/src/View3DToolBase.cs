/*
 * Base for tools hosted by a View3DControl, exposing its View3D.
 */
using QuavaFen;

namespace DrateVik3D
   {
   public class View3DToolBase : ToolBase
      {
      protected View3D View => ViewControl.View;

      protected View3DControl ViewControl => Host as View3DControl;
      }
   }
