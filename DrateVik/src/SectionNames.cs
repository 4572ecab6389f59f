/*
 * Uses the DXF section names; declaration order gives them the underlying values 0 to 6.
 */
namespace DrateVik
{
  public enum SectionNames
  {
    HEADER,
    CLASSES,
    TABLES,
    BLOCKS,
    ENTITIES,
    OBJECTS,
    THUMBNAILIMAGE,
  }
}
