/*
 * Declares two named lift operation values: Lift and LiftLocal.
 */
namespace DrateVik3D
   {
   public enum ToolLiftOps
      {
      Lift,
      LiftLocal
      }
   }
