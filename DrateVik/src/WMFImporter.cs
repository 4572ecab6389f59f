using System.Collections.Generic;

using QuavaFen;

namespace DrateVik
{
    /// <summary>
    /// Importer for WMF files.  We only import a subset of functions
    /// and don't so anyting with bitmaps.  It's not a high-fidelity importer;
    /// just a rough approximation of the structure.
    /// 
    /// Every source of WMF documentation that I've seen is riddled with
    /// errors and ommissions.  The most errors were in [MS-WMF]; the MSN
    /// documentation of the WMF format.
    /// </summary>
    public class WMFImporter : ILayerImporter, IFilterProvider
    {
        /// <summary>
        /// Builds a new list on every get, so a caller may change it freely.
        /// </summary>
        public List<FileType> FileTypes
        {
            get
            {
                var fileTypes = new List<FileType>();
                fileTypes.Add(new FileType("Windows Metafile (WMF)",
                                                  new string[] { "wmf" }));
                return fileTypes;
            }
        }

        /// <summary>
        /// WMF import has no options, so every extension gets null.
        /// </summary>
        public Dynamo GetFileTypeOptions(string extension)
        {
            return null;
        }

        public Folder Import(string fileName)
        {
            // Each import gets a fresh reader, because WMFReader keeps one file's drawing state in
            // fields.
            return new WMFReader().LoadFile(fileName);
        }
    }
}
