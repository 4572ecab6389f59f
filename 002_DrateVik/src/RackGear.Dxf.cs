using QuavaFen;
using System;
using System.IO;

namespace DrateVik
{
	// RackGear's DXF file helper, kept apart because it needs the DXF writer (file formats)
	public partial class RackGear
	{
		public static string RackGearToDxfFile(double module, int numberOfTeeth,
			double pressureAngle, double filletRadius, double clearance,
			double height)
		{
			Folder aFolder = new Folder();
			var g = new RackGear()
			{
				Module = module, NumberOfTeeth = numberOfTeeth, PressureAngle = pressureAngle,
				FilletRadius = filletRadius, Clearance = clearance, Height = height
			};
			aFolder.Add(g);
			string filePath = Path.GetTempPath() + Guid.NewGuid().ToString() + ".dxf";
			DXFWriter aDXFWriter = new DXFWriter(aFolder);
			aDXFWriter.SaveDXF(filePath, DistanceUnits.Millimeters);
			return filePath;
		}
	}
}
