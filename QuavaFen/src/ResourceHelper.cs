/*
 * Reads manifest resources from an assembly and turns them into files, fonts and cursors.
 * SaveResourceToAppFile writes through SaveResourceToFile and reuses an earlier copy when that
 * copy is newer than the assembly. Fonts are loaded into private font collections held in a static
 * list. The pan and zoom cursors are loaded on first access and cached in static fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace QuavaFen
{
    public static class ResourceHelper
    {
        /// <summary>
        /// Returns false before any file is opened when the resource is missing; otherwise
        /// FileMode.Create replaces any existing file and the stream is copied in 4096-byte chunks
        /// until a read returns 0.
        /// </summary>
        public static bool SaveResourceToFile(Assembly assembly, string ResourceName, string FullFileName)
        {
            using (Stream stream = assembly.GetManifestResourceStream(ResourceName))
            {
                if (stream == null)
                {
                    return false;
                }
                using (BinaryWriter binaryWriter =
                    new BinaryWriter(File.Open(FullFileName, FileMode.Create, FileAccess.Write)))
                {
                    int bytesRead;
                    byte[] chunk = new byte[4096];
                    do
                    {
                        bytesRead = stream.Read(chunk, 0, chunk.Length);
                        binaryWriter.Write(chunk, 0, bytesRead);
                    } while (bytesRead > 0);
                    binaryWriter.Close();
                }
                stream.Close();
            }
            return true;
        }
        public static string SaveResourceToAppFile(Assembly assembly, string ResourceName, string FileName)
        {
            // The file sits in the parent folder of CommonAppDataPath and is rewritten only when
            // missing or not newer than the assembly file.
            string fileloc = Path.Combine(Path.GetDirectoryName(Application.CommonAppDataPath), FileName);
            if (File.Exists(fileloc))
            {
                if (File.GetLastWriteTime(fileloc) > File.GetLastWriteTime(assembly.Location))
                    return fileloc;
            }

            if (!SaveResourceToFile(assembly, ResourceName, fileloc))
            {
                return null;
            }
            return fileloc;
        }
        private static List<PrivateFontCollection> FontCollections = null;
        /// <summary>
        /// The resource bytes are copied into unmanaged memory for AddMemoryFont, which is freed
        /// once the font is added. The Font is built from the collection's first family. Returns
        /// null when the resource is missing.
        /// </summary>
        public static Font LoadFontResource(Assembly assembly, string ResourceName, float emSize, FontStyle style)
        {
            using (Stream stream = assembly.GetManifestResourceStream(ResourceName))
            {
                if (stream == null)
                {
                    return null;
                }
                int len = (int)stream.Length;
                IntPtr p = Marshal.AllocCoTaskMem(len);
                byte[] fontData = new byte[len];
                stream.Read(fontData, 0, len);
                Marshal.Copy(fontData, 0, p, len);

                // Each new collection is added to this static list, so every collection stays
                // referenced for the life of the process.
                if (FontCollections == null) FontCollections = new List<PrivateFontCollection>();
                PrivateFontCollection pfc = new PrivateFontCollection();
                FontCollections.Add(pfc);
                pfc.AddMemoryFont(p, len);
                Marshal.FreeCoTaskMem(p);
                return new Font(pfc.Families[0], emSize, style);
            }
        }
        private static System.Windows.Forms.Cursor _PanCursor = null;
        private static System.Windows.Forms.Cursor _ZoomCursor = null;
        /// <summary>
        /// Builds the resource name from the cursor name, e.g. "HandOpen" becomes
        /// "QuavaFen.Cursors.HandOpen.cur", and makes a new Cursor on every call.
        /// </summary>
        public static System.Windows.Forms.Cursor LoadCursor(string name) { return new Cursor(typeof(ResourceHelper).Assembly.GetManifestResourceStream($"QuavaFen.Cursors.{name}.cur")); }
        public static System.Windows.Forms.Cursor PanCursor
        {
            get
            {
                // Loaded on the first read only; later reads return the cached cursor.
                if (_PanCursor == null)
                {
                    _PanCursor = LoadCursor("HandOpen");
                }
                return _PanCursor;
            }
        }
        public static System.Windows.Forms.Cursor ZoomCursor
        {
            get
            {
                if (_ZoomCursor == null)
                {
                    _ZoomCursor = LoadCursor("magnify");
                }
                return _ZoomCursor;
            }
        }
    }
}
