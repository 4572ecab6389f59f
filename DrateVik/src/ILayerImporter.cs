/*
 * Adds to the filter provider contract a way to read a named file back as a Folder.
 */
using QuavaFen;

namespace DrateVik
{
  public interface ILayerImporter : IFilterProvider
  {

    Folder Import(string fileName);

  }
}
