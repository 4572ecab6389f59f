using System;
using System.Diagnostics;
using QuavaFen;

namespace DrateVik
{
	/// <summary>
	/// Internal (ring) gear centered on the origin: a disc of the outer diameter with the involute
	/// teeth, pointing inwards, cut out as a hole. The rim outside the tooth roots is 1.75 modules.
	/// </summary>
	public class InternalGear : BaseGear
	{
		/// <summary>
		/// The outer diameter is Module * (NumberOfTeeth + 6), which puts the outer circle 3
		/// modules outside the pitch circle. For example, module 2 with 30 teeth gives a pitch
		/// diameter of 60 and an outer diameter of 72.
		/// </summary>
		protected const double RimTeeth = 6;

		public InternalGear() { }

		public override Unit Clone()
		{
			return CopySettings(new InternalGear());
		}

		public double PitchDiameter => Module * NumberOfTeeth;

		public double OuterDiameter
		{
			get => Module * (NumberOfTeeth + RimTeeth);
			// Setting the outer diameter rescales Module and keeps the tooth count. For example,
			// 72 / (30 + 6) gives a module of 2.
			set => Module = value / (NumberOfTeeth + RimTeeth);
		}

		public override Poly GenerateGear()
		{
			// the tooth spaces of an internal gear have the shape of the teeth of a spur gear
			double width = Module * Math.PI / 2;
			// Extra clearance widens the spaces only when it is nonzero and at most a fifth of the
			// circular pitch.
			if ((Clearance != 0) && (Clearance <= Module * Math.PI * 0.2))
				width += Clearance;
			// The radii are swapped compared with a spur tooth: a space runs from PitchDiameter /
			// 2 - Addendum in to PitchDiameter / 2 + Dedendum out.
			Poly space = Gear.InvoluteTooth(this, width, PitchDiameter / 2 - Addendum, PitchDiameter / 2 + Dedendum, true);
			Poly profile = DuplicateTeeth(space, 0, 360.0 / NumberOfTeeth, Vector2.Zero, Vector2.Zero);
			profile.CheckSetEndClosed();
			// The tooth-space outline is reversed and flagged as a hole so that it is cut out of
			// the rim disc added below.
			profile.Reverse();
			profile.Hole = true;
			Poly Result = new Poly(new EllipticalArc(Vector2.Zero, OuterDiameter / 2, DIR.CCW)) { Closed = true };
			Result.SubLayer.Add(profile);
			return Result;
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public override Vector2 XExtent
		{
			get => (Vector2.UnitX * (OuterDiameter / 2)).TransformPoint(Xform);
			// The dragged distance is divided by the x scaling to get an untransformed radius. The
			// floor of 0.01 keeps a drag through the center from giving a zero or negative
			// diameter.
			set => OuterDiameter = Math.Max((value - Center).Length / Xform.Scaling.x, 0.01) * 2;
		}

		public override string ToString() => "InternalGear";

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public override string DisplayName => "Internal Gear";
	}
}
