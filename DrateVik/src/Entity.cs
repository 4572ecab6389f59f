/*
 * Walks the ownership chain of drawing entities upward: a segment's parent is its poly, a unit's
 * parent is its Parent property, and anything else has none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuavaFen;

namespace DrateVik
{
    public static class Entity
    {
        public static Unit Parent( object entity )
        {
            if ( entity is Segment seg ) return seg.Poly();
            if ( entity is Unit unit) return unit.Parent;
            return null;
        }

        public static IEnumerable<object> AscendPath( object entity )
        {
            while ( entity != null )
            {
                yield return entity;
                entity = Parent( entity );
            }
        }

        public static bool IsDescendant( object descendant, object ancestor )
        {
            // AscendPath yields the starting entity first, so an object counts as its own
            // descendant.
            return AscendPath( descendant ).Contains( ancestor );
        }
    }
}
