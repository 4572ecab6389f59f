/*
 * Holds a segment's owning Poly and its circular neighbours, and derives the open and looped
 * neighbours from them. Next and Prev return null where stepping would wrap past the poly's First
 * or Last. NextLoop and PrevLoop use the circular links only when the poly is closed.
 */
using QuavaFen;

namespace DrateVik
{
    public class SegSymbiont : ISegSymbiont
    {
        public Poly Poly { get; internal set; }

        public Segment NextCircular { get; internal set; }

        public Segment PrevCircular { get; internal set; }

        public Segment Next => NextCircular == null || NextCircular == Poly?.First? null: NextCircular;

        public Segment Prev => PrevCircular == null || PrevCircular == Poly?.Last ? null : PrevCircular;

        public Segment NextLoop => Poly?.Closed ?? false ? NextCircular : Next;
    
        public  Segment PrevLoop => Poly?.Closed ?? false ? PrevCircular : Prev;

  
        internal SegSymbiont()
        {
        }


        public void PropertyChanged(Segment seg, string propertyName = null)
        {
            Poly?.OnSubChange(seg, propertyName, true);
        }

        public void Detach(Segment seg) => Poly?.Remove(seg);
    }
}
