/*
 * Tracks the smallest x, y and z over a set of 3D points; an empty sequence leaves Min at
 * double.MaxValue on all three axes.
 */
using System;
using System.Collections.Generic;
using QuavaFen;

namespace DrateVik
{
    /// <summary>
    /// The bounding box of 3D points
    /// </summary>
    public class Box3
    {
        public Vector3 Min;

        public Box3(IEnumerable<Vector3> points)
        {
            Min = new Vector3(double.MaxValue, double.MaxValue, double.MaxValue);
            foreach (var p in points)
                Min = new Vector3(Math.Min(Min.x, p.x), Math.Min(Min.y, p.y), Math.Min(Min.z, p.z));
        }
    }
}
