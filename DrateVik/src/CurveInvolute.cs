using System;
using System.Linq;
using QuavaFen;

namespace DrateVik
{
	/// <summary>
	/// CurveInvolute
	/// Draws an Involute Curve using the coefficients for the BSpline Curve
	/// approximation. 
	/// Also See:
	/// """
	/// A Method for Precise Calculation of the Exact Conjugate Gear Tooth Profile
	/// base on Free Gear Hobbling Cutting
	/// """
	/// and
	/// """
	/// Efficient Conversion of Involutes to Bezier curves
	/// CONIELECOMP 2008, 18th International Conference on Electronics, 
	/// Communications and Computers
	/// IEEE Computer Society, pages 140-145
	/// ISBN 978-0-7695-3127-9. February, 2008
	/// """
	/// </summary>
	public static class CurveInvolute
	{
		private delegate double crvfunc(double t, double tStart, double tEnd, double baseRadius);

		public static Curve InvoluteCurve(double module, int numTeeth, double pressureAngle, double pitchRadius, 
			double tipRadius, double baseRadius, double tStart, double tEnd) 
		{
            // first: convert integer t_start and t_end to radians
            double inv_pressure_angle = (Math.Sqrt(Math.Pow(tipRadius, 2) - Math.Pow(baseRadius, 2))) / baseRadius;
            // Roll angle at the tip circle, scaled by the square root of the input, so 0 maps to
            // 0, 1 maps to the full angle and 0.25 to half of it. With tipRadius 10 and baseRadius
            // 8 the full angle is sqrt(36)/8 = 0.75 rad. A tipRadius below baseRadius gives NaN.
            tStart = Math.Sqrt(tStart) * inv_pressure_angle;
            tEnd = Math.Sqrt(tEnd) * inv_pressure_angle;

            // Four control points, so the result is a single cubic segment.
            Vector2[] pointList = new Vector2[4];

			// Calculate the curve coefficients
			for (int i = 0;i <= 3; i++)
			{
                pointList[i] = new Vector2(BezCoeff(i, InvoluteX, tStart, tEnd, baseRadius), BezCoeff(i, InvoluteY, tStart, tEnd, baseRadius));
			}
			
			// return the points
			return new Curve(pointList);
			
		}

        private static double ChebyExpnCoeffs(int j, crvfunc func, double tStart, double tEnd, double baseRadius)
        {
            const int Num = 50;
            double accum = 0;
            for (int k = 1; k <= Num; ++k)
            {
                // Samples func at the Chebyshev nodes cos(pi(k - 0.5)/Num), which lie strictly
                // inside (-1, 1).
                accum += func(Math.Cos(Math.PI * (k - .5) / Num), tStart, tEnd, baseRadius) * 
                    Math.Cos(Math.PI * j * (k - .5) / Num);
            }
            // The 2/Num factor also doubles the j = 0 term, which is why ChebyPolyCoeffs subtracts
            // half of it again.
            return 2d * accum / Num;
        }

        /// <summary>
        /// Given array t[0..n], compute coefficients of the interpolating polynomial.
        /// On output, c is replaced by coefficients of Chebyshev polynomials
        /// </summary>
		private static double[] ChebyPolyCoeffs(crvfunc func, double tStart, double tEnd, double baseRadius) 
		{
			double[] c = new double[4];
			double[] t = new double[4];

			// this is where our coefficients will be stored
			// matrix stores an array of coefficients. we'll say the outside array
			// will hold our i value, while the inside coefficients are the ^n values
			double[][] matrix = new double[5][];
			matrix[0] = new double[5];
			matrix[1] = new double[5];

			matrix[0][0] = 1;
			matrix[1][1] = 1;
			
			// we still have n-1 more coefficients to create, so
			// let's get going
			for (int i =1; i <= 3; i++)
			{
				// create the arrays for
				matrix[i+1] = new double[5];
			
				// add one for each superscript of the earlier chebyshev
				for (int j=0; j < matrix[i].Length - 1; j++)
				{
					// Recurrence T(n+1) = 2x T(n) - T(n-1) in power-basis form, e.g. T2 = 2x^2 - 1
					// gives {-1, 0, 2, 0, 0} and T3 gives {0, -3, 0, 4, 0}.
					matrix[i+1][j+1] = 2*matrix[i][j];
				}
			
				// subtract off the t^[n-2] chebyshev polynomial from t^n
				for (int j =0; j < matrix[i-1].Length; j++)
				{					
					matrix[i+1][j]-= matrix[i-1][j];
				}
				
			}
			
			// compute ts

			for (int i = 0; i <= 3; i++)
			{
                t[i] = ChebyExpnCoeffs(i, func, tStart, tEnd, baseRadius);
				c[i] = 0;
			}
			
			// add up the multiple of the cheybyshev polynomials to shift the 
			// basis functions out to [0, 1]
			for (int i =0; i <=3; i++)
			{
				for (int j =0; j <=3; j++)
				{
					// Only rows 0 to 3 are summed, so c ends up as power-basis coefficients of the
					// cubic fit.
					c[j] += (t[i]*matrix[i][j]);
				}
			}
			
			// subtract off one half of the first term
            c[0] -= ChebyExpnCoeffs(0, func, tStart, tEnd, baseRadius) / 2;
			return c;
		}

		private static double InvoluteX(double t, double tStart, double tEnd, double baseRadius)
		{
			//
			// return the x value for the involute function. Be wary that
			// the t value is first translated to the range that the
			// BSpline function needs. Remember that 
			//
			//  0 <= t <= 1
			//
			// for a BSpline, and the tStart tEnd tell us where on the involute
			// curve we actually want to draw from

            double t1 = (t * 2.0 - 1.0) * (tEnd - tStart) / 2.0 + (tStart + tEnd) / 2;
            // Involute of the base circle; at t1 = 0 the point is (baseRadius, 0), on the base
            // circle.
            return (baseRadius * (Math.Cos(t1) + t1 * Math.Sin(t1)));
		}

		private static double InvoluteY(double t, double tStart, double tEnd, double baseRadius)
		{
			//
			// return the y value for the involute function. Be wary that
			// the t value is first translated to the range that the
			// BSpline function needs. Remember that 
			//
			//  0 <= t <= 1
			//
			// for a BSpline, and the tStart tEnd tell us where on the involute
			// curve we actually want to draw from

			double t1 = (t * 2.0 - 1.0) * (tEnd - tStart) / 2.0 + (tStart + tEnd) / 2;
            // Grows like t1^3/3 for small positive t1, so the curve starts with zero slope.
            return (baseRadius * (Math.Sin(t1) - t1 * Math.Cos(t1)));
		}

		/// <summary>
		/// Take n-choose-k. It's the binomial function.
		/// </summary>
		private static double Binom(int n, int k)
		{
			double accumdouble = 1;

			// first take the product n!/(n-k)!
			for (int i = (n-k+1); i <= n; i++)
			{
				accumdouble*=i;
			}

			// now take k!
			for (int j = 1; j <= k; j++)
			{
				// Dividing after the product keeps whole values for small n. With k = 0 both loops
				// are skipped and the result is 1.
				accumdouble/=j;
			}

			// if we had to do it on paper, we'd multiply the denominator out and
			// divide it into the numerator, but since this function will be called
			// multiple times, it makes more sense to multiple t_eit by every other
			// (n-k) and divide by k! later

			return (accumdouble); 
		}

		// This basically turns our involute functions into BSpline functions,
		// the meat of the Graham Method.
        private static double BezCoeff(int i, crvfunc func, double tStart, double tEnd, double baseRadius)
		{
            // get the coefficients array, remember that this contains ALL the coefficients
            // for our ploynomial (so there will be n coefficients)

            double[] coefficients = ChebyPolyCoeffs(func, tStart, tEnd, baseRadius);
			
			// accumulate the coefficients
			double accum = 0;
			
			// Converts power-basis coefficients to cubic Bernstein form: b0 = a0, b1 = a0 + a1/3,
			// and b3 = a0 + a1 + a2 + a3, the polynomial at 1.
			for (int k = 0; k <= i; k++)
			{
				// n choose k is always three because we always have four points.
				// the Binom functions expects k and n and returns n!/k!(n-k)!, so 
				// just say 3 here
				//
				// normally you would apply the function against t , but we know that
				// for a BSpline function we have t = 1/(n-1) for i=0,1,..,(n-1), so
				// all t functions were simple (an integer devided by 3). Technically
				// although the synthetic division of t should go here, since
				// we divide out the same end result, we'll combine them in here
				// when we're done below
				accum += ((Binom(i,k) * coefficients[k])/Binom(3, k));
			}
			
			// return out result, normally multiply by n!/j! (n-j)!
			// we stored this till now in accum
			return (accum);
		}
	}
}
