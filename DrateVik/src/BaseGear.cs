/*
 * Holds a gear's shared parameters (module, tooth count, pressure angle, fillet radius and
 * clearance) as serializable fields behind clamping properties, and leaves the outline itself to
 * subclasses through GenerateGear. GetBackingUnit calls GenerateGear on each request and applies
 * the unit's Xform, so no geometry is kept here between calls. DuplicateTeeth is a helper for
 * subclasses: it repeats one tooth NumberOfTeeth times and merges the copies into a single Poly.
 * Changes to Module and NumberOfTeeth also run OnDimensionChange, which subclasses can override.
 */
using System;
using System.Linq;
using System.Diagnostics;

using QuavaFen;
using System.ComponentModel;
using System.Reflection;
namespace DrateVik
{
    public abstract class BaseGear : ProxyUnit
    {
        public enum GearTooth { Profile };

        #region Serializable Properties

        [SerializableProperty]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double _Module = 1.27;

        [SerializableProperty]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _NumberOfTeeth = 16;

        [SerializableProperty]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double _PressureAngle = 20;

        [SerializableProperty]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double _FilletRadius = 0;

        [SerializableProperty]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double _Clearance = 0;

        #endregion

        #region Public Properties

        public abstract Poly GenerateGear();

        /// <summary>
        /// Registers the GearTooth enum with dbg once, before the first gear instance or static
        /// member is used.
        /// </summary>
        static BaseGear()
        {
            dbg.Register(typeof(GearTooth));
        }

        protected virtual void OnDimensionChange()
        {
        }

        /// <summary>
        /// Writes the five fields directly rather than through the properties, so no clamping or
        /// OnDimensionChange runs on the target.
        /// </summary>
        public override Unit CopySettings(Unit unit)
        {
            base.CopySettings(unit);
            (unit as BaseGear)._Module = _Module;
            (unit as BaseGear)._NumberOfTeeth = _NumberOfTeeth;
            (unit as BaseGear)._PressureAngle = _PressureAngle;
            (unit as BaseGear)._FilletRadius = _FilletRadius;
            (unit as BaseGear)._Clearance = _Clearance;
            return unit as BaseGear;
        }

        [DefaultValue(1.27)]
        public double Module
        {
            get { return _Module; }
            set
            {
                // Clamps to 0.1..50, so 60 becomes 50. The equality check then skips SetProperty
                // and OnDimensionChange when the clamped value equals the current one.
                double v = Math2.MinMax(value, 0.1, 50);
                if (v == Module) return;
                using (SuppressChange)
                    SetProperty(ref _Module, v, "Module", true, () => OnDimensionChange());
            }
        }

        public double DiametralPitch
        {
            // Module 1.27 gives 25.4 / 1.27 = 20.0, rounded to three decimal places.
            get { return Math.Round(25.4 / Module, 3); }
            // Zero or negative input is first raised to 0.1, giving 25.4 / 0.1 = 254. The Module
            // setter then clamps that to 50.
            set { Module = 25.4 / Math.Max(0.1, value); }
        }

        [DefaultValue(16)]
        public int NumberOfTeeth
        {
            get { return _NumberOfTeeth; }
            set
            {
                // Values below three are raised to three, so 1 becomes 3. There is no equality
                // check, so every set reaches SetProperty.
                using (SuppressChange)
                    SetProperty(ref _NumberOfTeeth, Math.Max(3, value), "NumberOfTeeth", true, () => OnDimensionChange());
            }
        }

        [DefaultValue(20.0)]
        [TypeConverter(typeof(FormattingConverter))]
        [Formatting("0.####")]
        public double PressureAngle
        {
            get { return _PressureAngle; }
            // Clamped to 0..35. Unlike Module, this does not call OnDimensionChange.
            set { SetProperty(ref _PressureAngle, Math2.MinMax(value, 0, 35.0), "PressureAngle"); }
        }

        [DefaultValue(0.0)]
        [TypeConverter(typeof(FormattingConverter))]
        [Formatting("0.####")]
        public double FilletRadius
        {
            get { return _FilletRadius; }
            // Negative radii become 0. Clearance below is clamped the same way.
            set { SetProperty(ref _FilletRadius, Math.Max(value, 0.0), "FilletRadius"); }
        }

        [DefaultValue(0.0)]
        [TypeConverter(typeof(FormattingConverter))]
        [Formatting("0.####")]
        public double Clearance
        {
            get { return _Clearance; }
            set { SetProperty(ref _Clearance, Math.Max(value, 0.0), "Clearance"); }
        }

        /// <summary>
        /// Writes the fields directly, so no clamping or change notification follows. The int tooth
        /// count is not passed through Math2.Fix.
        /// </summary>
        public override void Fix(int places)
        {
            _Module = Math2.Fix(_Module, places);
            _PressureAngle = Math2.Fix(_PressureAngle, places);
            _FilletRadius = Math2.Fix(_FilletRadius, places);
            _Clearance = Math2.Fix(_Clearance, places);
        }

        #endregion

        #region Derived Properties

        public double Addendum { get { return Module; } }
        /// <summary>
        /// With Module 2, Addendum is 2, Dedendum is 2.5 and WholeDepth is 4.5.
        /// </summary>
        public double Dedendum { get { return 1.25 * Module; } }
        public double WholeDepth { get { return Addendum + Dedendum; } }

        #endregion

        #region Public Methods

        public void ResetToDefaults()
        {
            // Serializable fields such as _Module carry no DefaultValue of their own, so their
            // attribute is looked up on the matching property.
            foreach (MemberInfo member in Reflection2.GetSerializablePropertiesAndFields(this.GetType()))
            {
                MemberInfo realMemberInfo = null;
                // For example, field "_Module" maps to property "Module", whose DefaultValue is
                // 1.27. Members with no such property fall back to their own attribute.
                if (member.Name.StartsWith("_") && member.MemberType == MemberTypes.Field)
                    realMemberInfo = GetType().GetProperty(member.Name.Substring(1),
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                DefaultValueAttribute defaultValueAttr = (realMemberInfo ?? member).GetCustomAttribute<DefaultValueAttribute>();
                if (defaultValueAttr != null)
                    member.SetValue(this, defaultValueAttr.Value);
            }
            Style.Top = 1.0;
            // A single notification for Module is raised after all fields are reset.
            RaisePropertyChanged("Module");
        }

        public override Unit GetBackingUnit()
        {
            // A fresh Poly is generated on each call, so transforming it leaves nothing stored on
            // the gear.
            Poly gear = GenerateGear();
            gear.Transform(Xform);
            return gear;
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Angle and offset accumulate, so copy i is rotated by startAngle + i·incAngle and shifted
        /// by startOffset + i·incOffset. For example, copy 2 gets startAngle + 2·incAngle.
        /// </summary>
        protected Poly DuplicateTeeth(Poly polyTooth, double startAngle, double incAngle, Vector2 startOffset, Vector2 incOffset)
        {
            Layer layer = new Layer();
            double angle = startAngle;
            Vector2 vector = startOffset;
            for (int i = 0; i < NumberOfTeeth; i++)
            {
                // Cloning keeps the template tooth unchanged. Rotation comes before translation,
                // so the offset itself is not rotated.
                Poly copy = (Poly)polyTooth.Clone();
                copy.RotateAt(angle);
                copy.Translate(vector);
                layer.Add(copy);
                angle += incAngle;
                vector += incOffset;
            }
            // Merges the overlapping copies. Only the layer's first unit is returned, cast to
            // Poly.
            layer.Coalesce();
            layer.Trim();
            layer.MergeArcs(0.001);
            return (Poly)layer.First;
        }

        #endregion
    }
}
