/*
 * Declares the file types a filter offers, plus a Dynamo of options looked up by extension.
 */
using QuavaFen;
using System.Collections.Generic;

namespace DrateVik
{
  public interface IFilterProvider
  {
    List<FileType> FileTypes { get; }
    Dynamo GetFileTypeOptions(string extension);
  }
}
