/*
 * Lays a text string glyph by glyph along a child Poly and exposes the result as a proxy shape.
 * Build starts a PathCursor at HorizontalPosition and, for each glyph, advances it by the padding
 * plus half the glyph's baseline. It places the glyph so its baseline midpoint sits on the path
 * and its baseline follows the tangent, then advances the other half. Increment decides when the
 * cursor wraps round or when the build stops. The built GraphicsPath is cached in _Path and
 * dropped whenever a property change is raised, so the next use of Path rebuilds it. Hit testing,
 * editing handles and marquee selection are split between the text and its Poly.
 */
using QuavaFen;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System;

namespace DrateVik
{
	public class PathText : ProxyUnit
	{
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private Poly _Poly;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string _Text;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private Font _Font;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private double _VerticalShift;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private double _HorizontalPosition;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private double _CharacterPadding;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool _Repeat;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private GraphicsPath _Path;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private double _Height = 1;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool _Wrap = true;

		[SerializableProperty]
		public string Text
		{
			get => _Text;
			set => SetProperty(ref _Text, value);
		}

		[SerializableProperty]
		public Font Font
		{
			get => _Font;
			set => SetProperty(ref _Font, value);
		}

		/// <summary>
		/// System.Drawing.Font is immutable, so changing the name, boldness or italics builds a new
		/// Font from the current one and assigns it through Font, which raises the change; the
		/// equality checks skip that when nothing differs.
		/// </summary>
		public string FontName
		{
			get => Font.Name;
			set
			{
				if (FontName != value)
				{
					Font = new Font(value, Font.Size, Font.Style);
				}
			}
		}

		public bool Bold
		{
			get => Font.Bold;
			set
			{
				if (Bold != value)
				{
					Font = new Font(Font, DrateVik.Text.MakeFontStyle(value, Italic));
				}
			}
		}

		public bool Italic
		{
			get => Font.Italic;
			set
			{
				if (Italic != value)
				{
					Font = new Font(Font, DrateVik.Text.MakeFontStyle(Bold, value));
				}
			}
		}

		[SerializableProperty]
		[TypeConverter(typeof(FormattingConverter))]
		[Formatting("0.####")]
		public double Height
		{
			get => _Height;
			set => SetProperty(ref _Height, Math.Max(0.1, value));
		}

		[SerializableProperty]
		[TypeConverter(typeof(FormattingConverter))]
		[Formatting("0.####")]
		public double VerticalShift
		{
			get => _VerticalShift;

			set => SetProperty(ref _VerticalShift, value);
		}

		[SerializableProperty]
		[TypeConverter(typeof(FormattingConverter))]
		[Formatting("0.####")]
		public double HorizontalPosition
		{
			get => _HorizontalPosition;
			// Kept as a fraction of the poly from 0 to 1: Build starts the cursor there, and with
			// Wrap it is also where placing stops after one lap.
			set => SetProperty(ref _HorizontalPosition, Math2.MinMax(value, 0, 1));
		}

		[SerializableProperty]
		[TypeConverter(typeof(FormattingConverter))]
		[Formatting("0.####")]
		public double CharacterPadding
		{
			get => _CharacterPadding;
			// Measured in em widths of the current glyph, so 0.1 adds a tenth of an em before each
			// glyph after the first.
			set => SetProperty(ref _CharacterPadding, Math.Max(0, value));
		}

		[SerializableProperty]
		public bool Repeat
		{
			get => _Repeat;
			set => SetProperty(ref _Repeat, value);
		}

		[SerializableProperty]
		public bool Wrap
		{
			get => _Wrap;
			set => SetProperty(ref _Wrap, value);
		}

		/// <summary>
		/// True when the poly winds clockwise; the setter only changes the poly's direction, which
		/// Build then walks.
		/// </summary>
		public bool Outside
		{
			get => Poly.Direction == DIR.CW;
			set => Poly.Direction = value ? DIR.CW : DIR.CCW;
		}


//-- child stuff follows...
		[SerializableProperty]
		public Poly Poly
		{
			[DebuggerStepThrough]
			get => _Poly;

			// A newly assigned Poly becomes a child of this text and is marked as a hole; the
			// constructor instead detaches the given poly from its old parent and sets only
			// Parent.
			set => SetProperty(ref _Poly, value, "Poly", true, () =>
			{
				_Poly.Parent = this;
				_Poly.Hole = true;
			});
		}

		public PathText() { }

		public PathText(Poly poly, string text, Font font, double height, double verticalShift = 0, double horizontalPosition = 0, double characterPadding = 0.1, bool repeat = false, bool wrap = true)
		{
			_Poly = poly;
			poly.Detach();
			poly.Parent = this;
			_Text = text;
			_Font = font;
			_VerticalShift = verticalShift;
			_HorizontalPosition = horizontalPosition;
			_Repeat = repeat;
			_Wrap = wrap;
			_CharacterPadding = characterPadding;
			_Height = height;
		}

		/// <summary>
		/// The Poly is the only child, so every index maps to it and it always has index 0.
		/// </summary>
		public override int ChildIndex(object child) => 0;

		public override object ChildFromIndex(int inx) => Poly;

		public override string ToString() => "Path Text";

		/// <summary>
		/// Only the four numeric settings are rounded; text, font and poly are left as they are.
		/// </summary>
		public override void Fix(int places)
		{
			_Height = Math2.Fix(_Height, places);
			_VerticalShift = Math2.Fix(_VerticalShift, places);
			_HorizontalPosition = Math2.Fix(_HorizontalPosition, places);
			_CharacterPadding = Math2.Fix(_CharacterPadding, places);
		}

		/// <summary>
		/// Built on first use and kept until RaisePropertyChanged disposes it.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private GraphicsPath Path => _Path ?? (_Path = Build());

		protected override void RaisePropertyChanged([CallerMemberName] string propertyName = null, bool persistent = true)
		{
			_Path?.Dispose();
			_Path = null;
			base.RaisePropertyChanged(propertyName, persistent);
		}

		/// <summary>
		/// Advances the cursor by inc and returns true when Build must stop. cursor.Increment
		/// returns the distance it could not cover, so leftover distance or T = 1 means the end of
		/// the poly. Without Wrap that ends the text; with Wrap the cursor resets once and keeps
		/// consuming the remainder, and a second end stops it. wrapped is shared by every call
		/// during one build.
		/// </summary>
		private bool Increment(double inc, Poly.PathCursor cursor, ref bool wrapped)
		{
			while (inc > 0)
			{
				inc = cursor.Increment(inc);

				if ((inc > 0) || (cursor.T == 1))
				{
					if (!Wrap) { return true; }
					if (wrapped) { return true; }
					wrapped = true;
					cursor.Reset();
				}
			}

			// After a wrap, reaching the starting fraction again means the text has gone all the
			// way round; e.g. starting at 0.5, a glyph advance that ends at T 0.52 on the second
			// lap stops the build, so new glyphs do not overlap the first ones.
			if (Wrap & wrapped && cursor.T >= HorizontalPosition) { return true; }

			return false;
		}

		private GraphicsPath Build()
		{
			GraphicsPath path = new GraphicsPath();
			if (string.IsNullOrEmpty(Text)) { return path; }
			Poly.PathCursor cursor = new Poly.PathCursor(Poly, HorizontalPosition);
			// The constructor writes _Height without the setter's clamp, so the minimum is applied
			// again here.
			double height = (Height < 0.1) ? 0.1 : Height;
			bool wrapped = false;
	
			// One Text object serves every glyph; after the first, only its string changes.
			Text characterText = null;
			int inx = 0;

			while (true)
			{
				char c = Text[inx++];
				// The first glyph gets no padding, so the text starts exactly at
				// HorizontalPosition.
				double padding = 0;
				if (characterText == null)
					characterText = new Text(Vector2.Zero, height, 1, c.ToString(),
							 0, HorzAlignment.Left, VertAlignment.Baseline, Font);
				else
				{
					characterText.TextString = c.ToString();
					padding = CharacterPadding * characterText.EmWidth * characterText.XYScale.x;
				}

				GraphicsPath characterPath = new GraphicsPath();
				characterText.BuildPath(characterPath);
				// Glyphs with outline points are measured by their unpadded baseline; a glyph with
				// no points, such as a space, advances by its full baseline.
				Line baseLine = characterPath.PointCount > 0 ? characterText.UnpaddedBaseLine : characterText.BaseLine;
				double halfBaseLine = baseLine.Length / 2;

				// Advances to the middle of the glyph and keeps that position; a true result drops
				// the unfinished glyph and ends the build.
				if (Increment(padding + halfBaseLine, cursor, ref wrapped)) { characterPath.Dispose(); break; }

				SegRef baseLineLeftRef = cursor.Ref.Clone();

				// Moves past the second half so that the next glyph starts after this one.
				if (Increment(halfBaseLine, cursor, ref wrapped)) { characterPath.Dispose(); break; }

				if (characterPath.PointCount > 0)
				{
					// The target is the path point at the glyph's middle, pushed along the normal
					// by VerticalShift times the height.
					Vector2 dest = baseLineLeftRef.Seg.TtoPoint(baseLineLeftRef.T) +
							 (baseLineLeftRef.Seg.NormalAtT(baseLineLeftRef.T).Normalize * VerticalShift * height);
					Vector2 dir = baseLineLeftRef.Seg.TangentAtT(baseLineLeftRef.T).Normalize;
					// Rotating by the tangent angle minus the baseline angle, about the baseline
					// midpoint, turns the glyph to follow the path; the translation then moves
					// that midpoint onto dest.
					double rotAngle = dir.PolarAngle - baseLine.PolarAngle;
					Matrix2 mat = new Matrix2();
					Vector2 trans = dest - baseLine.MidPoint;
					mat.RotateAt(rotAngle, baseLine.MidPoint, true);
					mat.Translate(trans, true);
					characterPath.Transform(DrawContext.Matrix(mat));
					path.AddPath(characterPath, false);
				}
				characterPath.Dispose();

				// Without Repeat the loop ends after the last character; with it the text restarts
				// from the first character and only Increment ends the loop.
				if (inx >= Text.Length)
				{
					if (!Repeat) { break; }
					inx = 0;
				}
			}

			return path;
		}

		public override Unit Clone()
		{
			// The poly is cloned too, so the copy and the original never share a child.
			return CopySettings(new PathText((Poly)Poly.Clone(), Text, Font, Height, VerticalShift, HorizontalPosition, CharacterPadding, Repeat, Wrap));
		}
		
		public override void OnDraw(RenderContext rc)
		{
			Poly.Draw(rc);	// make sure that the poly is drawn
			base.OnDraw(rc);
		}

		public override void Transform(Matrix2 mat)
		{
			base.Transform(mat);
			Poly.Transform(mat);
			// The poly has moved, so the cached glyph path is dropped and later rebuilt from the
			// new geometry.
			RaisePropertyChanged(null, true);
		}

		public override Rect2 Bounds
		{
			get
			{
				Rect2 Result = base.Bounds;
				Result.Enclose(Poly.Bounds);
				return Result;
			}
		}

		/// <summary>
		/// Turns the cached glyph path into a Layer, mirrors it across the x axis, makes it
		/// clockwise and parents it here.
		/// </summary>
		public override Unit GetBackingUnit()
		{
			var Result = Layer.FromGraphicsPath(Path);
			Result.ScaleVector(new Vector2(1, -1));
			Result.SetDirection(DIR.CW);
			Result.Parent = this;
			return Result;
		}

		/// <summary>
		/// Returns the nearer of the text's own hit and the poly's hit. When the poly wins,
		/// selectable is whatever the poly reported; otherwise it is this text. A hidden unit
		/// reports 1e300 unless visibility is ignored.
		/// </summary>
		public override double NearestHit(Vector2 point, out object selectable, double maxDistance, bool ignoreVisibility = true)
		{
			if (!Visible && !ignoreVisibility)
			{
				selectable = null;
				return 1e300;
			}

			double r1 = base.NearestHit(point, out object _, maxDistance, ignoreVisibility);
			double r2 = Poly.NearestHit(point, out selectable, maxDistance, ignoreVisibility);

			if (HitDistLT(r2, r1, maxDistance))
				return r2;
			else
			{
				selectable = this;
				return r1;
			}
		}

		/// <summary>
		/// Small paths are scaled up so their smaller side becomes 1000 before the hit tests run.
		/// For bounds 10 by 50 the scale is 100, so an outline hit within the 20-wide pen returns 5
		/// / 100 = 0.05. A point inside the path returns 0 and a miss returns Double.MaxValue.
		/// </summary>
		public static double HitTest(GraphicsPath path, Vector2 point)
		{
			double minDim = Helpers.Rect2(path.GetBounds()).Size.MinXY;
			GraphicsPath clone = null;
			if (minDim < 1000)
			{
				minDim = 1000 / minDim;
				Matrix2 m = Matrix2.ScaleMatrix(new Vector2(minDim));
				path = clone = (GraphicsPath)path.Clone();
				path.Transform(DrawContext.Matrix(m));
				point = point.TransformPoint(m);
			}
			else
				minDim = 1;

			using (clone)
			{
				if (path.IsVisible(Helpers.PointF(point))) return 0;

				using (Pen p = new Pen(Color.Black, 20f))
				{
					if (path.IsOutlineVisible(Helpers.PointF(point), p))
						return 5 / minDim;
				}
			}

			return Double.MaxValue;
		}

		/// <summary>
		/// A single full elliptical arc shows the arc's own handles, but only when
		/// Folder.HitSegments is set; every other case shows the poly's handles.
		/// </summary>
		public override System.Collections.Generic.List<ControlVertex> Controls()
		{
			if ((Poly.Count > 1) || !Folder.HitSegments) return Poly.Controls();
			if (Poly.Count == 1)
			{
				if ((Poly.First is EllipticalArc arc) && arc.IsFull) return arc.Controls();
			}
			return Poly.Controls();
		}

		/// <summary>
		/// A marquee enclosing the whole bounds selects the text; otherwise selection goes to the
		/// poly's parts.
		/// </summary>
		public override System.Collections.Generic.IEnumerable<object> MarqueeSelect(Rect2 marquee)
		{
			return (marquee.Contains(Bounds)) ? new PathText[] { this } : Poly.MarqueeSelect(marquee);
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public override string DisplayName => "Path Text";
	}
}
