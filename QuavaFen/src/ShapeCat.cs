using System;
using System.Collections.Generic;
using System.Linq;

namespace QuavaFen {
    /// <summary>
    /// What lies on one side of a boundary sequence in Shape.BooleanOp: the material of its own shape (OutsideA/B: inside
    /// the shape's outer path), one of its own holes (InsideA/B: inside a hole path), and the other shape (A or B: its
    /// material; AinnerB/BinnerA: one of its holes; nothing: outside it)
    /// </summary>
    [Flags]
    public enum ShapeCats {
        None = 0,
        A = 1,
        B = 2,
        AinnerB = 4,
        BinnerA = 8,
        /// <summary>
        /// Single bits, so own-shape and other-shape categories can be OR-ed into one value.
        /// </summary>
        OutsideA = 16,
        OutsideB = 32,
        InsideA = 64,
        InsideB = 128,
    }

    /// <summary> the categories of the inner and outer side of a boundary sequence, and the sets each Boolean op keeps </summary>
    public struct ShapeCat : IEquatable<ShapeCat> {
        public ShapeCats catIn;
        public ShapeCats catOut;

        // every (catIn, catOut) that CategorizeIxSeqs makes, with the material side's and the other side's cover by the other shape
        static IEnumerable<(ShapeCat cat, bool ofA, bool materialInOther, bool voidInOther)> All() {
            foreach (var ofA in new[] { true, false }) {
                var own = ofA ? ShapeCats.OutsideA : ShapeCats.OutsideB;
                var hole = ofA ? ShapeCats.InsideA : ShapeCats.InsideB;
                // Entry 0 is outside the other shape, entry 1 is inside its material, and entry 2
                // is inside one of its holes.
                var other = ofA ? new[] { ShapeCats.None, ShapeCats.B, ShapeCats.AinnerB } : new[] { ShapeCats.None, ShapeCats.A, ShapeCats.BinnerA };
                foreach (var xm in other) {
                    foreach (var xv in other) {
                        // Only the other shape's material counts as covered. Being in one of its
                        // holes counts as not covered.
                        bool mIn = xm == other[1], vIn = xv == other[1];
                        // 2 shapes × 3 × 3 × 2 path kinds give 36 combinations.
                        yield return (new ShapeCat { catIn = own | xm, catOut = xv }, ofA, mIn, vIn);          // outer path
                        // For a hole path the own material lies on the out side and the hole on
                        // the in side.
                        yield return (new ShapeCat { catIn = hole | xv, catOut = own | xm }, ofA, mIn, vIn);   // hole path
                    }
                }
            }
        }

        static List<ShapeCat> Where(Func<(ShapeCat cat, bool ofA, bool materialInOther, bool voidInOther), bool> keep) =>
            All().Where(keep).Select(c => c.cat).ToList();

        /// <summary> union: the side away from its own shape is outside the other too </summary>
        public static readonly List<ShapeCat> catsAorB = Where(c => !c.voidInOther);
        /// <summary> intersection: its own shape's side is inside the other too </summary>
        public static readonly List<ShapeCat> catsAandB = Where(c => c.materialInOther);
        /// <summary> A not B: A's boundary outside B, and B's boundary inside A </summary>
        public static readonly List<ShapeCat> catsAnotB = Where(c => c.ofA ? !c.materialInOther : c.voidInOther);
        /// <summary> neither side of the sequence is inside the other shape </summary>
        public static readonly List<ShapeCat> catsNoAB = Where(c => !c.materialInOther && !c.voidInOther);

        public bool Equals(ShapeCat c) => catIn == c.catIn && catOut == c.catOut;
        public override bool Equals(object obj) => obj is ShapeCat c && Equals(c);
        /// <summary>
        /// All flags fit in 8 bits (at most 255), so this hash is distinct for every pair.
        /// </summary>
        public override int GetHashCode() => (int)catIn * 256 + (int)catOut;
        public override string ToString() => $"in: {catIn} out: {catOut}";
    }
}
