/*
 * Generates a regular polygon with Sides corners scaled by Radius, optionally rounds its corners,
 * and hands it out in the unit's transform as the backing shape. The setters clamp the properties,
 * Build recreates the poly from them on each call, and CopySettings copies them to clones through
 * those setters.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using QuavaFen;

namespace DrateVik
{
	public class RegularPolygon : ProxyUnit
	{
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private double _CornerRadius;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private int _Sides = 4;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private double _Radius = 20;

		public RegularPolygon() { }

		[SerializableProperty]
		[DefaultValue(4)]
		public int Sides
		{
			get => _Sides;
			set => SetProperty(ref _Sides, Math.Max(value, 3));
		}

		[SerializableProperty]
		[DefaultValue(20d)]
		[TypeConverter(typeof(FormattingConverter))]
		[Formatting("0.####")]
		public double Radius
		{
			get => _Radius;
			set => SetProperty(ref _Radius, Math.Max(value, 0.1));
		}

		[SerializableProperty]
		[TypeConverter(typeof(FormattingConverter))]
		[Formatting("0.####")]
		public double CornerRadius
		{
			get => _CornerRadius;
			set => SetProperty(ref _CornerRadius, Math.Max(value, 0));
		}

		/// <summary>
		/// Sides is an int, so only the two doubles are rounded.
		/// </summary>
		public override void Fix(int places)
		{
			_Radius = Math2.Fix(_Radius, places);
			_CornerRadius = Math2.Fix(_CornerRadius, places);
		}

		private Poly Build()
		{
			Poly aPoly = Poly.RegularPolygon(Sides);
			aPoly.Scale(Radius);
			// Rounding applies only when the radius fits in half of the first edge; otherwise the
			// corners stay sharp.
			if ((CornerRadius > 0) && (CornerRadius <= aPoly.First.Length / 2))
			{
				aPoly.RoundCorners(CornerRadius);
			}
			return aPoly;
		}

		/// <summary>
		/// The target must be a RegularPolygon; values pass through the setters, so the clamps
		/// apply again.
		/// </summary>
		public override Unit CopySettings(Unit unit)
		{
			base.CopySettings(unit);
			(unit as RegularPolygon).Sides = Sides;
			(unit as RegularPolygon).Radius = Radius;
			(unit as RegularPolygon).CornerRadius = CornerRadius;
			return unit as RegularPolygon;
		}

		public override Unit Clone()
		{
			return CopySettings(new RegularPolygon());
		}

		/// <summary>
		/// Built in local coordinates and then moved by Xform, so each call returns a new poly.
		/// </summary>
		public override Unit GetBackingUnit()
		{
			Poly aPoly = Build();
			aPoly.Transform(Xform);
			return aPoly;
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public override Vector2 XExtent
		{
			// The handle sits at (Radius, 0) in local space; e.g. a handle 40 from Center at x
			// scaling 2 gives Radius 20.
			get => ((Vector2.UnitX * Radius).TransformPoint(Xform));
			set => Radius = Math.Max((value - Center).Length / Xform.Scaling.x, 0.01);
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public override string DisplayName => ("Regular Poly");
	}
}
