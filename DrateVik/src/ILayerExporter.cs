/*
 * Adds to the filter provider contract a way to write a Folder to a named file.
 */
using QuavaFen;

namespace DrateVik
{
  public interface ILayerExporter : IFilterProvider
  {
    void Export(Folder folder, string fileName);
  }
}
