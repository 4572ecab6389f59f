/*
 * Models a straight rack gear as a closed outline. One symmetric tooth is built from Module,
 * PressureAngle, Addendum, Dedendum, Clearance and FilletRadius, repeated NumberOfTeeth times
 * along x, and closed down to a flat base at y = 0. Height runs from that base to the tooth tips
 * and is kept at no less than HeightMargin times WholeDepth. A dimension change raises Height to
 * meet that bound, while setting a smaller Height shrinks Module instead.
 */
using QuavaFen;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace DrateVik
{
	public class RackGear : BaseGear
	{
		/// <summary>
		/// With 1.1, the base below the tooth roots is at least a tenth of the whole depth thick,
		/// since RootHeight = Height − WholeDepth.
		/// </summary>
		protected const double HeightMargin = 1.1;

		public RackGear() { }

		public override Unit Clone()
		{
			return CopySettings(new RackGear {
				_Height = _Height
			});
		}

		/// <summary>
		/// Runs when the base gear dimensions change; raising Height keeps the roots above the
		/// base.
		/// </summary>
		protected override void OnDimensionChange()
		{
			if (Height < WholeDepth * HeightMargin)
			{
				Height = WholeDepth * HeightMargin;
			}
		}

		[DefaultValue(10d)]
		public double Height
		{
			get => _Height;
			set
			{
				if (value == Height)
					return;
				using (SuppressChange)
				{
					// A too-small height shrinks the module instead: value / 1.1 / 2.25 makes
					// WholeDepth × 1.1 equal value when WholeDepth is 2.25 × Module, e.g. 5 gives
					// Module ≈ 2.02. The clamp below then uses the new depth.
					if (value < WholeDepth * HeightMargin)
					{
						Module = value / HeightMargin / 2.25;
					}
					SetProperty(ref _Height, Math.Max(value, WholeDepth * HeightMargin));
				}
			}
		}

		public override void Fix(int places)
		{
			base.Fix(places);
			_Height = Math2.Fix(_Height, places);
		}

		/// <summary>
		/// The circular pitch, π × Module; setting it changes Module.
		/// </summary>
		public double Length
		{
			get => Module * Math.PI;
			set => Module = value / Math.PI;
		}

		public double PitchHeight
		{
			get => Height - Addendum;
			set => Height = value + Addendum;

		}
		public double RootHeight
		{
			get => Height - WholeDepth;
			set => Height = value + WholeDepth;
		}

		/// <summary>
		/// Builds one tooth centred on x = 0: a root flat from x = pitch/2 in to the flank foot, a
		/// flank rising to the tip at Height, an optional fillet where these meet, then a mirrored
		/// copy joined by the top land.
		/// </summary>
		private Poly GenTooth()
		{
			double length = Module * Math.PI;
			double effectiveLength = length;
			// Clearance narrows the tooth by twice its value, but only while it is at most a fifth
			// of the pitch.
			if ((Clearance != 0) && (Clearance <= length * 0.2))
			{
				effectiveLength = length - Clearance * 2;
			}
			// Half the tip width: a quarter pitch less the flank's horizontal run over the
			// addendum at the pressure angle.
			double topHalfLength = (effectiveLength / 4) - Addendum * Math2.TanD(PressureAngle);
			Line rightSide = new Line(new Vector2((effectiveLength / 4) + Dedendum * Math2.TanD(PressureAngle), RootHeight),
								new Vector2(topHalfLength, Height), LINETYPE.Line);
			Line leftSide = new Line(new Vector2(length / 2, RootHeight), rightSide.StartPoint, LINETYPE.Line);
			Poly Result = new Poly(new Segment[] { leftSide, rightSide });

			if (FilletRadius > 0)
			{
				SegVertex v1 = Result.First.PointVertex(1);
				Poly.FilletCorner(v1, FilletRadius);
			}

			// Reversing and then negating x makes the mirror continue from the top land in the
			// same winding.
			Poly rightCopy = (Poly)Result.Clone();
			rightCopy.Reverse();
			rightCopy.ScaleVector(new Vector2(-1, 1));
			Result.AddLast(new Line(Result.Last.EndPoint, rightCopy.First.StartPoint, LINETYPE.Line));
			Result.Append(rightCopy);
			return Result;
		}

		public override Poly GenerateGear()
		{
			Poly tooth = GenTooth();
			double length = Module * Math.PI;
			// Teeth are centred on x = 0; e.g. 10 teeth at Module 2 span pitch 6.283, so the first
			// sits at 9 × 6.283 / 2 ≈ 28.27.
			double pitches = NumberOfTeeth - 1;
			double right = pitches * length / 2;
			Poly Result = DuplicateTeeth(tooth, 0, 0, new Vector2(right, 0), new Vector2(-length, 0));
			Vector2 startPoint = Result.EndPoint;
			Vector2 p1 = new Vector2(startPoint.x, 0);
			Vector2 endPoint = Result.StartPoint;
			Vector2 p2 = new Vector2(endPoint.x, 0);
			// Drops from the last tooth to y = 0, runs along the base, and rises back to the first
			// tooth.
			Result.AddVectors(new Vector2[] { startPoint, p1, p2, endPoint });
			Result.CheckConnected();
			Result.Closed = true;
			return Result;
		}

		public override Vector2 XExtent
		{
			get => ((Vector2.UnitY * Height).TransformPoint(Xform));
			// The handle sits at (0, Height) in local space; the setter divides its distance from
			// Center by the x scaling.
			set => Height = Math.Max((value - Center).Length / Xform.Scaling.x, 0.01);
		}

		/// <summary>
		/// Writes a single rack to a uniquely named DXF file in the temp folder, in millimetres,
		/// and returns its path.
		/// </summary>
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

		public override string ToString() => "RackGear";

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public override string DisplayName => ("Rack Gear");

		[SerializableProperty]
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private double _Height = 10;
	}
}
