using QuavaFen;

namespace DrateVik {
  /// <summary>Something the editing tools can move as a whole (a selection)</summary>
  public interface ITransformable {
    void Transform(Matrix2 mat);
  }
}
