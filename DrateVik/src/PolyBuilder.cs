using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using QuavaFen;

namespace DrateVik
{
    public class PolyBuilder
    {
        //strategy: hold a list of incomplete polys
        //add seg to a poly or create a new one
        //if the segment can be added to a poly, remove it from the list, add it, then re-evaluate it
        //if the segment results in a closed poly, add it to the completed layer
        //add segs back onto the incomplete list
        //when allsegs are used up, we should be left with a list of incomplete polys
        //now attempt to match incomplete polys to each other

        public Layer Complete;  //complete polys
        /// <summary>
        /// Partial polys keyed by their start point; Ends holds the same polys keyed by end point.
        /// Hashtable returns null for a missing key, which the "as Poly" lookups rely on. Keys
        /// match only on exact equality.
        /// </summary>
        private Hashtable Starts;
        private Hashtable Ends;
        public IEnumerable<Poly> Partials => Starts.Values.OfType<Poly>();  

        public PolyBuilder()
        {
            Complete = new Layer();
            Starts = new Hashtable();
            Ends = new Hashtable();
        }

        public void AddSeg( Segment seg )
        {
            // Endpoints become exact-match hash keys, so Fix is applied before any lookup.
            seg.Fix( 4 );
            // Joins that need no reversal are tried first: seg end to poly start, then seg start
            // to poly end. End-to-end and start-to-start come last and flip seg.
            if (SimpleAdd( true, false )) return;
            if (SimpleAdd( false, true )) return;
            if (SimpleAdd( false, false )) return;
            if (SimpleAdd( true, true )) return;

            //no suitable matches found
            var newPoly = new Poly( new Segment[] { seg } );
            // All four lookups missed, so neither Add meets a duplicate key, which Hashtable.Add
            // would throw on.
            Starts.Add( newPoly.StartPoint, newPoly );
            Ends.Add( newPoly.EndPoint, newPoly );

            bool SimpleAdd( bool start1, bool start2 )
            {
                var match = start2 ? seg.StartPoint : seg.EndPoint;
                var poly = ( start1 ? Starts[match] : Ends[match] ) as Poly;
                if (poly != null)
                {
                    //remove it in case this is a closed poly
                    Starts.Remove( poly.StartPoint );
                    Ends.Remove( poly.EndPoint );

                    // Start-to-start or end-to-end only chain once seg is flipped.
                    if (start1 == start2) seg.Reverse();
                    if (start1)
                        poly.AddFirst( seg );
                    else
                        poly.AddLast( seg );

                    poly.CheckSetEndClosed( 0.001 );
                    // An open result goes back through AddPoly, which may merge it with another
                    // partial now that its ends have moved.
                    if (poly.Closed) Complete.AddUnit( poly );
                    else AddPoly( poly );
                    return true;
                }
                return false;
            }
        }

        public void AddPoly( Poly poly )
        {
            if (poly.Closed)
            {
                Complete.AddUnit( poly );
                return;    
            }
            if (SimpleMerge( true, false )) return;
            if (SimpleMerge( false, true )) return;
            if (SimpleMerge( false, false )) return;
            if (SimpleMerge( true, true )) return;
            // Every partial sits in both tables under its current ends. Anything that moves its
            // ends must remove it first and re-add it after.
            Starts.Add( poly.StartPoint, poly );
            Ends.Add( poly.EndPoint, poly );

            bool SimpleMerge( bool start1, bool start2 )
            {
                var match = start2 ? poly.StartPoint : poly.EndPoint;
                var p1 = ( start1 ? Starts[match] : Ends[match] ) as Poly;
                if (p1 != null)
                {
                    // p1 is taken out before the merge moves its ends, and the recursive AddPoly
                    // re-keys it and keeps merging. Each merge removes one partial, so the
                    // recursion ends.
                    Starts.Remove( p1.StartPoint );
                    Ends.Remove( p1.EndPoint );
                    if (start1 == start2) poly.Reverse();
                    if (start1)
                        p1.Prepend( poly );
                    else
                        p1.Append( poly );
                    if (p1.Closed) Complete.AddUnit( p1 );
                    else AddPoly( p1 );
                    return true;
                }
                return false;
            }
        }

        public void AddPolys( IEnumerable<Poly> polys )
        {
            foreach (var poly in polys)
                AddPoly( poly );
        }

        public void CoalescePartials( double epsilon )
        {
            //join Partial polys that connect to each other and move the results into Complete

            if (!Partials.Any()) return;
            // Snapshot taken before clearing. Afterwards Partials is empty and every poly ends up
            // in Complete, closed or not.
            var currentList = Partials.ToList();
            Starts.Clear();
            Ends.Clear();

            while (currentList.Count > 0)
            {
                var p1 = currentList.First();
                var joint = false;

                foreach (var p2 in currentList.Where(p=>p!=p1))
                {
                    // Reversing p2 here always makes one of the two tests below succeed.
                    if (p1.StartPoint.FuzzyClose( p2.StartPoint, epsilon ) || p1.EndPoint.FuzzyClose( p2.EndPoint, epsilon ) ) 
                        p2.Reverse();  

                    if (p1.EndPoint.FuzzyClose( p2.StartPoint, epsilon ))
                    {
                        // Snapping p2's start onto p1's end leaves no gap at the joint.
                        p2.StartPoint = p1.EndPoint;
                        p1.Append( p2 );  //eat the joint - funny, but it works...
                        currentList.Remove( p2 );
                        joint = true;
                        // Leaving the loop is required because currentList was just changed while
                        // the Where over it is enumerating, and continuing would throw.
                        break; 
                    }

                    if (p1.StartPoint.FuzzyClose( p2.EndPoint, epsilon ))
                    {
                        p2.EndPoint = p1.StartPoint;
                        p1.Prepend( p2 );
                        currentList.Remove( p2 );
                        joint = true;
                        break; 
                    }
                }               

                // Uses the caller's epsilon, not the 0.001 used when adding segments. p1 stays
                // first while it grows, so each pass tries one more join. Every join removes a
                // poly, so the loop ends.
                p1.CheckSetEndClosed( epsilon );

                //keep joining until the poly is closed or nothing else connects to it
                if (p1.Closed || !joint)
                {
                    Complete.AddUnit( p1 );
                    currentList.Remove( p1 );
                }
            }
        }
    }
}
