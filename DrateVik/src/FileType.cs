/*
 * Pairs a display description with the file extensions it covers, listing export formats.
 */
using System.Collections.Generic;


// ReSharper disable once CheckNamespace
namespace DrateVik
{
    //-------------------------------------------------------------
    public class FileType
    {
        public string Description;
        public List<string> Extensions;

        public FileType(string description, params string[] extensions)
        {
            Description = description;
            // Copies the extensions into a new list, empty when none are passed.
            Extensions = new List<string>(extensions);
        }
    }
}
