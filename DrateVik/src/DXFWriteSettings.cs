/*
 * Holds the two serializable DXF output options: whether curves are saved as lines, and which
 * polyline mode is used, with LWPolyline as the default.
 */
using QuavaFen;
using System.ComponentModel;

namespace DrateVik
{
    public class DXFWriteSettings
    {
        [SerializableProperty]
        [DefaultValue(false)]
        public bool SaveCurvesAsLines { get; set; }  

        [SerializableProperty]
        [DefaultValue( PolylineModes.LWPolyline )]
        public PolylineModes PolylineMode { get; set; } = PolylineModes.LWPolyline;

        public override string ToString()
        {
            return "";
        }
    }
}
