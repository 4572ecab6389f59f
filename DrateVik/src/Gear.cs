using System;
using System.Diagnostics;
using System.Linq;
using QuavaFen;

namespace DrateVik
{
	/// <summary>
	/// Involute spur gear centered on the origin, sized by its tip (outside) diameter.
	/// </summary>
	public class Gear : BaseGear
	{
		public Gear() { }

		public override Unit Clone()
		{
			return CopySettings(new Gear());
		}

		public double PitchDiameter => Module * NumberOfTeeth;

		public double TipDiameter
		{
			get => Module * (NumberOfTeeth + 2);
			set => Module = value / (NumberOfTeeth + 2);
		}

		public double RootDiameter => PitchDiameter - 2 * Dedendum;

		public override Poly GenerateGear()
		{
			double width = Module * Math.PI / 2;
			if ((Clearance != 0) && (Clearance <= Module * Math.PI * 0.2))
				width -= Clearance;
			Poly tooth = InvoluteTooth(this, width, RootDiameter / 2, TipDiameter / 2, false);
			Poly Result = DuplicateTeeth(tooth, 0, 360.0 / NumberOfTeeth, Vector2.Zero, Vector2.Zero);
			Result.CheckSetEndClosed();
			return Result;
		}

		/// <summary>
		/// One tooth (or, for an internal gear, one tooth space) of pitch 360/N degrees, centered on the x axis:
		/// half an arc at radius rIn, the involute flank out to radius rOut, the arc there, the mirrored flank
		/// back in and the other half arc. width is the tooth's width on the pitch circle. Below the base circle
		/// the flanks are radial. The fillet rounds the corners at rIn (filletOuter: at rOut).
		/// </summary>
		internal static Poly InvoluteTooth(BaseGear gear, double width, double rIn, double rOut, bool filletOuter)
		{
			int n = gear.NumberOfTeeth;
			double alpha = gear.PressureAngle * Math.PI / 180;
			double rp = gear.Module * n / 2;
			double rb = rp * Math.Cos(alpha);
			double rLow = Math.Max(rIn, rb);
			Func<double, double> inv = r => r <= rb ? 0 : Math.Tan(Math.Acos(rb / r)) - Math.Acos(rb / r);
			Func<double, double, Vector2> polar = (r, a) => Vector2.FromAngle(a * 180 / Math.PI) * r;
			double theta0 = width / 2 / rp + Math.Tan(alpha) - alpha;
			double halfPitch = Math.PI / n;
			double tStart = (rLow * rLow - rb * rb) / (rOut * rOut - rb * rb);

			Curve lower = CurveInvolute.InvoluteCurve(gear.Module, n, gear.PressureAngle, rp, rOut, rb, tStart, 1);
			lower.Transform(Matrix2.RotateAtMatrix(-theta0 * 180 / Math.PI, Vector2.Zero, true));
			lower.StartPoint = polar(rLow, inv(rLow) - theta0);
			lower.EndPoint = polar(rOut, inv(rOut) - theta0);
			Curve upper = (Curve)lower.Clone();
			upper.Transform(Matrix2.ScaleMatrix(new Vector2(1, -1)));
			upper.Reverse();

			double aIn = rIn < rb ? -theta0 : inv(rIn) - theta0;
			Poly tooth = new Poly();
			tooth.AddLast(new EllipticalArc(Vector2.Zero, rIn, -halfPitch * 180 / Math.PI, aIn * 180 / Math.PI, DIR.CCW));
			if (rIn < rb)
				tooth.AddLast(new Line(polar(rIn, aIn), lower.StartPoint));
			tooth.AddLast(lower);
			tooth.AddLast(new EllipticalArc(Vector2.Zero, rOut, (inv(rOut) - theta0) * 180 / Math.PI, (theta0 - inv(rOut)) * 180 / Math.PI, DIR.CCW));
			tooth.AddLast(upper);
			if (rIn < rb)
				tooth.AddLast(new Line(upper.EndPoint, polar(rIn, -aIn)));
			tooth.AddLast(new EllipticalArc(Vector2.Zero, rIn, -aIn * 180 / Math.PI, halfPitch * 180 / Math.PI, DIR.CCW));
			tooth.CheckConnected();

			if (gear.FilletRadius > 0)
			{
				var corners = filletOuter
					? new[] { lower.EndPoint, upper.StartPoint }
					: new[] { polar(rIn, aIn), polar(rIn, -aIn) };
				foreach (var corner in corners)
				{
					var seg = tooth.Segments.FirstOrDefault(s => s.EndPoint.FuzzyClose(corner, 1e-6));
					if (seg != null)
						Poly.FilletCorner(seg.PointVertex(1), gear.FilletRadius);
				}
			}
			return tooth;
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public override Vector2 XExtent
		{
			get => (Vector2.UnitX * (TipDiameter / 2)).TransformPoint(Xform);
			set => TipDiameter = Math.Max((value - Center).Length / Xform.Scaling.x, 0.01) * 2;
		}

		public override string ToString() => "Gear";

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public override string DisplayName => "Gear";
	}
}
