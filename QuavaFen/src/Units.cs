/*
 * Converts distance properties for display between their stored units and the units of the user's
 * chosen system. DistanceUnitsAttribute names the storage units and an alternative.
 * MetricDistanceConverter picks one of them by comparing the storage units' system with the global
 * MetricConverter.Units. It converts through millimeters and rounds to the property's
 * FormattingAttribute places. Typed numbers are converted back to storage units.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace QuavaFen
{
	/// <summary>Distance units; the order indexes <see cref="MetricDistanceConverter.IsMetric"/>.</summary>
	public enum DistanceUnits
	{
		/// <summary>
		/// This order must match the IsMetric, Millimeters and Abbr arrays, which are indexed by
		/// (int)units.
		/// </summary>
		Millimeters,
		Centimeters,
		Meters,
		Kilometers,
		Inches,
		Feet,
		Miles,
	}

	/// <summary>The system of units the user works in.</summary>
	public enum Units
	{
		Metric,
		Imperial,
	}

	public static class MetricConverter
	{
		/// <summary>
		/// This setting is global and read on every conversion, so changing it changes how every
		/// distance property is shown the next time it is drawn.
		/// </summary>
		public static Units Units { get; set; } = Units.Metric;
	}

	/// <summary>Storage units of a distance property and the units of the other system to show it in.</summary>
	[AttributeUsage(AttributeTargets.All)]
	public class DistanceUnitsAttribute : Attribute
	{
		public DistanceUnits DistanceUnits { get; }
		public DistanceUnits OtherUnits { get; }
		public bool ShowAbbr { get; }
		public bool ShowLocal { get; }

		public DistanceUnitsAttribute(DistanceUnits distanceUnits, DistanceUnits otherUnits, bool showAbbr, bool showLocal)
		{
			DistanceUnits = distanceUnits;
			OtherUnits = otherUnits;
			ShowAbbr = showAbbr;
			ShowLocal = showLocal;
		}
	}

	[AttributeUsage(AttributeTargets.All)]
	public class UnitsAttribute : Attribute
	{
		public string UnitString { get; }

		public UnitsAttribute(string unitString)
		{
			UnitString = unitString;
		}
	}

	/// <summary>
	/// Shows a distance rounded to its [Formatting] places, in the units of the user's system
	/// (<see cref="MetricConverter.Units"/>) when its [DistanceUnits] storage units belong to the other one.
	/// </summary>
	public class MetricDistanceConverter : BaseTypeConverter
	{
		public static readonly bool[] IsMetric = { true, true, true, true, false, false, false };
		/// <summary>
		/// Millimeters per unit. For example, 2 inches in centimeters is 2 * 25.4 / 10 = 5.08.
		/// </summary>
		static readonly double[] Millimeters = { 1, 10, 1000, 1e6, 25.4, 304.8, 1609344 };
		static readonly string[] Abbr = { "mm", "cm", "m", "km", "in", "ft", "mi" };

		public static bool IsMetricDistanceUnits(DistanceUnits units) => IsMetric[(int)units];

		public static double ConvertUnits(double value, DistanceUnits from, DistanceUnits to)
		{
			return value * Millimeters[(int)from] / Millimeters[(int)to];
		}

		static DistanceUnits? DisplayUnits(ITypeDescriptorContext context, out DistanceUnitsAttribute attr)
		{
			attr = context?.PropertyDescriptor?.Attributes[typeof(DistanceUnitsAttribute)] as DistanceUnitsAttribute;
			if (attr == null)
				return null;
			// Storage units that belong to the user's system are shown as stored. Otherwise the
			// attribute's other units are used: with storage Millimeters, other Inches and Units
			// Imperial, 25.4 shows as 1.
			return IsMetricDistanceUnits(attr.DistanceUnits) == (MetricConverter.Units == Units.Metric) ? attr.DistanceUnits : attr.OtherUnits;
		}

		public override string ConvertValueToString(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			if (value == null)
				return null;
			// Two places are used when there is no [Formatting].
			var places = (context?.PropertyDescriptor?.Attributes[typeof(FormattingAttribute)] as FormattingAttribute)?.Places ?? 2;
			var v = (double)Convert.ChangeType(value, typeof(double), Conversion.InvariantCulture);
			var units = DisplayUnits(context, out var attr);
			// Without a DistanceUnitsAttribute the number is only rounded, never converted.
			if (units == null)
				return Math2.Str(v, places);
			var s = Math2.Str(ConvertUnits(v, attr.DistanceUnits, units.Value), places);
			return attr.ShowAbbr ? s + " " + Abbr[(int)units.Value] : s;
		}

		public override object ConvertStringToValue(string s, ITypeDescriptorContext context, CultureInfo culture)
		{
			// The base parse drops typed unit text, so "1 mm" entered while inches are shown still
			// counts as 1 inch.
			var v = base.ConvertStringToValue(s, context, culture);
			var units = DisplayUnits(context, out var attr);
			if (v == null || units == null)
				return v;
			// Typed values are in display units and go back to storage units, so "1" shown in
			// inches with storage millimeters becomes 25.4.
			var d = ConvertUnits(Convert.ToDouble(v, Conversion.InvariantCulture), units.Value, attr.DistanceUnits);
			// The result is changed back to the parsed value's type, so an integer property gets
			// the converted value rounded.
			return Convert.ChangeType(d, v.GetType(), Conversion.InvariantCulture);
		}
	}
}
