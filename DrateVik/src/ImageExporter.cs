/*
 * Writes a folder's rendered drawing to a JPEG, PNG or TIFF file, choosing the format by matching
 * the file name's extension against FileTypes. The square pixel size comes from one static options
 * object shared by every instance, which Options wraps lazily in a Dynamo. An unrecognised
 * extension shows an error and writes no file.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using QuavaFen;


namespace DrateVik
{
    public class ImageExporter : ILayerExporter, IFilterProvider
    {
        //---------------------------------------------------------
        private static readonly ImageExportOptions ExportOptions = new ImageExportOptions();

        private static Dynamo _Options;

        public static Dynamo Options
        {
            get
            {
                if(_Options is null)
                {
                    // Created on first read only; later reads return the same instance.
                    _Options = Dynamo.FromDynInfo(ExportOptions);
                    _Options.DisplayName = "Image Export Options";
                    _Options.Description = "Options controlling the export of Image files";
                }

                return _Options;
            }
        }

        public class ImageExportOptions
        {
            private int _Size = 2000;

            [System.ComponentModel.DefaultValue(2000)]
            public int Size
            {
                get { return _Size; }
                set
                {
                    // Out-of-range values throw and leave the previous size unchanged.
                    if(value < 50 || value > 10000)
                    {
                        throw new ArgumentOutOfRangeException("Size", "value must be in the range from 50 to 10000");
                    }
                    _Size = value;
                }
            }
            public override string ToString() { return ""; }
        }


        //---------------------------------------------------------
        public List<FileType> FileTypes
        {
            get
            {
                // A fresh list is built on each read, so callers' changes never persist.
                List<FileType> result = new List<FileType>();
                result.Add(new FileType("JPEG Image File (JPG, JPEG)", "jpg", "jpeg"));
                result.Add(new FileType("PNG Image File (PNG)", "png"));
                result.Add(new FileType("TIFF Image File (TIF, TIFF)", "tif", "tiff"));

                return result;
            }
        }

        //---------------------------------------------------------
        public Dynamo GetFileTypeOptions(string extension) { return Options; }

        //---------------------------------------------------------
        public void Export(Folder folder, string fileName)
        {
            // "Photo.JPG" becomes "jpg", which matches the JPEG entry.
            var ext = Path.GetExtension(fileName).ToLower().Trim('.');
            var type = this.FileTypes.FirstOrDefault(ft => ft.Extensions.Contains(ext));
            // The description's first four characters pick the format: "PNG " trims to "PNG". With
            // no matching type the result is null, and Icon marks the unsupported case.
            var format = type?.Description.Substring(0, 4).Trim() switch
            {
                "JPEG" => ImageFormat.Jpeg,
                "PNG" => ImageFormat.Png,
                "TIFF" => ImageFormat.Tiff,
                _ => ImageFormat.Icon
            };

            if (format == ImageFormat.Icon)
            {
                MsgBox.MsgError("Unsupported image file format extension: " + ext);
                return;
            }

            // Renders Size by Size pixels, 2000 square by default, and disposes the image after
            // saving.
            using (var image = folder.DrawImage((ExportOptions.Size, ExportOptions.Size)))
                image.Save(fileName, format);
        }
    }
}
