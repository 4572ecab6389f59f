namespace QuavaFen
{
    /// <summary>
    /// a line in 3D space
    /// </summary>
    public struct Line3
    {
        /// <summary>
        /// this() zeroes the backing fields first so the property setters may be called.
        /// </summary>
        public Line3(Vector3 startPoint, Vector3 endPoint) : this()
        {
            StartPoint = startPoint;
            EndPoint = endPoint;
        }

        public Vector3 StartPoint { get; set; }
        public Vector3 EndPoint { get; set;}

        #region vector returns

        /// <summary>
        /// direction of the line
        /// </summary>
        public Vector3 Direction => EndPoint - StartPoint;


        /// <summary>
        /// return the point for a given t
        /// Note: you are given the responsibility to stay within the parameters
        ///  a line is within the range 0-1
        ///  a ray is within the range 0-infinity
        ///  an infinite line is within the range -infinity to +infinity
        /// </summary>
        /// <param name="t"></param>
        public Vector3 TtoPoint( double t )
        {
            // t=0 gives StartPoint and t=1 gives EndPoint; start (0,0,0), end (2,4,6) and t=0.5
            // give (1,2,3).
            return StartPoint + t * Direction;
        }


        #endregion

    }
}
