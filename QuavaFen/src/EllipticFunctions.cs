/*
 * Evaluates complete and incomplete elliptic integrals of the first and second kind. The complete
 * forms sum a fixed 100-term power series in the parameter. The incomplete forms combine Carlson's
 * symmetric integrals RF and RD, and both of those repeat a duplication step until their three
 * arguments agree to within 1e-7, then apply a closing series. The functions share no state, so
 * every call stands alone. The first-kind functions use powers k^j of their k directly, so k plays
 * the same role there as ksquared does in the second-kind ones.
 */
using System;

namespace QuavaFen
{
    public static class EllipticFunctions
    {
        /// <summary>
        /// Complete elliptic integral of the first kind.
        /// </summary>
        public static double CompleteEllipticIntegralFirstKind(double k)
        {
            //Subroutine to compute complete elliptical integral of the first kind.

            double m = default(double);

            //General variables.
            double ss1 = default(double);
            double a = default(double);
            double b = default(double);
            double n = default(double);
            ss1 = 1;
            a = 1;
            b = 1;
            n = 2;
            // Each pass j turns b into the running product (1/2)(3/4)...((2j-1)/(2j)), with a and
            // n as the odd and even factors, and adds b squared times k^j; e.g. j=1 adds k/4 and
            // j=2 adds 9k²/64. The sum is cut after 100 terms, so it converges more slowly as k
            // nears 1.
            for (int j = 1; j <= 100; j++)
            {
                b = b*(a/n);
                ss1 = ss1 + Math.Pow(k, j)*Math.Pow(b, 2);
                a = a + 2;
                n = n + 2;
            }
            // The series times pi/2 is the integral; at k = 0 the sum stays 1 and the result is
            // pi/2.
            m = Math.PI/2*ss1;
            return m;
        }

        /// <summary>
        /// Complete elliptic integral of the second kind.
        /// </summary>
        public static double CompleteEllipticIntegralSecondKind(double ksquared)
        {
            //Subroutine to compute complete elliptical integral of the second kind.

            double E = default(double);

            //General variables.
            double ss2 = default(double);
            double a = default(double);
            double b = default(double);
            double n = default(double);
            ss2 = 1;
            a = 1;
            b = 1;
            n = 2;

            // Same running product as the first-kind series, but each term is subtracted and
            // divided by a, which still holds 2j-1 because a is only advanced afterwards; e.g. j=1
            // subtracts ksquared/4 and j=2 subtracts 3·ksquared²/64.
            for (int j = 1; j <= 100; j++)
            {
                b = b*(a/n);
                ss2 = ss2 - Math.Pow(ksquared, j)*Math.Pow(b, 2d)/a;
                a = a + 2;
                n = n + 2;
            }
            E = Math.PI/2*ss2;
            return E;
        }

        /// <summary>
        /// Incomplete elliptic integral of the first kind.
        /// </summary>
        public static double IncompleteEllipticIntegralFirstKind(double angle, double k)
        {
            //Subroutine to compute incomplete elliptical integral of the first kind.

            double F = default(double);

            //General variables.
            double ang = default(double);
            // Degrees to radians: 90 becomes pi/2, so sin is 1, cos² is 0 and the call reduces to
            // RF(0, 1-k, 1), the complete integral. The second-kind function below takes its angle
            // in radians instead.
            ang = (Math.PI*angle)/180;
            F = Math.Sin(ang)*RF(Math.Pow(Math.Cos(ang), 2), 1 - k*Math.Pow(Math.Sin(ang), 2), 1);
            return F;
        }

        /// <summary>
        /// Incomplete elliptic integral of the second kind.
        /// </summary>
        public static double IncompleteEllipticIntegralSecondKind(double ang, double ksquared)
        {
            //Subroutine to compute incomplete elliptical integral of the second kind.

            double E = default(double);

            //Local variables.
            double temp1 = default(double);
            double temp2 = default(double);
            // First term, sin(ang)·RF(cos², 1 - ksquared·sin², 1), is the same expression as the
            // incomplete first-kind integral, with ang already in radians.
            temp1 = Math.Sin(ang)*RF(Math.Pow(Math.Cos(ang), 2), 1 - ksquared*Math.Pow(Math.Sin(ang), 2), 1);
            // Second term subtracts ksquared·sin³/3 times RD on the same three arguments; the two
            // terms together give the second-kind integral.
            temp2 = -1.0/3*ksquared*Math.Pow(Math.Sin(ang), 3)*
                    RD(Math.Pow(Math.Cos(ang), 2), 1 - ksquared*Math.Pow(Math.Sin(ang), 2), 1);
            E = temp1 + temp2;
            return E;
        }

        /// <summary>
        /// Carlson's function, needed by the incomplete elliptic functions.
        /// </summary>
        private static double RF(double X, double Y, double Z)
        {
            //Subroutine to compute Carlson's function RF.

            double RF = default(double);

            //Local variables
            double u = default(double);
            double e2 = default(double);
            double e3 = default(double);
            double abtol = default(double);

            //General variables
            double mu = default(double);
            double x = default(double);
            double y = default(double);
            double z = default(double);
            // Tolerance on the largest relative deviation of the three arguments from their mean.
            abtol = 1.0E-07;
            // A do-while, so at least one duplication step runs. Each step adds the sum of
            // pairwise square roots to every argument and quarters the result, pulling the three
            // values together. The loop ends once x, y and z, their relative distances from the
            // mean mu, are all within abtol. Negative arguments make Math.Sqrt return NaN, and
            // since NaN > abtol is false the loop then stops with a NaN result.
            do
            {
                u = Math.Sqrt(X*Y) + Math.Sqrt(Y*Z) + Math.Sqrt(Z*X);
                X = (X + u)/4;
                Y = (Y + u)/4;
                Z = (Z + u)/4;
                mu = (X + Y + Z)/3;
                x = 1 - X/mu;
                y = 1 - Y/mu;
                z = 1 - Z/mu;
            } while (Math.Max(Math.Max(Math.Abs(x), Math.Abs(y)), Math.Abs(z)) > abtol);
            // e2 and e3 are symmetric functions of the small deviations; the polynomial below
            // corrects 1/sqrt(mu), which is the value RF takes when all three arguments equal mu.
            e2 = x*y + y*z + z*x;
            e3 = y*x*z;
            RF = (1 - 1.0/10*e2 + 1.0/14*e3 + 1.0/24*Math.Pow(e2, 2) - 1.0/10*e2*e3 - 1.0/120*Math.Pow(e2, 3) + 1.0/20*Math.Pow(e3, 2) +
                  1.0/16*Math.Pow(e2, 2)*e3)*(1/Math.Sqrt(mu));
            return RF;
        }

        /// <summary>
        /// Carlson's function, needed by the incomplete elliptic functions.
        /// </summary>
        public static double RD(double X, double Y, double Z)
        {
            //Subroutine to compute Carlson's function RD.

            double RD = default(double);

            //Local variables
            double sum = default(double);
            double fac = default(double);
            double xroot = default(double);
            double lambda = default(double);
            double abtol = default(double);
            double mu = default(double);
            double delx = default(double);
            double dely = default(double);
            double delz = default(double);
            double e2 = default(double);
            double e3 = default(double);
            double e4 = default(double);
            double e5 = default(double);

            //General variables
            abtol = 1.0E-07;
            // sum collects the terms split off at each duplication step; fac is the weight 4^-n
            // for step n, starting at 1.
            sum = 0;
            fac = 1;
            do
            {
                xroot = Math.Sqrt(X*Y) + Math.Sqrt(Y*Z) + Math.Sqrt(Z*X);
                // The term is added with Z and xroot from before this step's update; moving it
                // after the reassignments below would change the result.
                sum = sum + fac/(Math.Sqrt(Z)*(Z + xroot));
                fac = fac/4;
                X = (X + xroot)/4;
                Y = (Y + xroot)/4;
                Z = (Z + xroot)/4;
                // Z counts three times in this mean, and the deviations below are measured against
                // the weighted mean.
                mu = (X + Y + 3*Z)/5;
                delx = 1 - X/mu;
                dely = 1 - Y/mu;
                delz = 1 - Z/mu;
            } while (Math.Max(Math.Max(Math.Abs(delx), Math.Abs(dely)), Math.Abs(delz)) > abtol);
            // e2 to e5 are polynomials in the three deviations, feeding the closing series lambda.
            e2 = delx*dely + dely*delz + 3*Math.Pow(delz, 2) + 2*delz*delx + delx*delz + 2*dely*delz;
            e3 = Math.Pow(delz, 3) + delx*Math.Pow(delz, 2) + 3*delx*dely*delz + 2*dely*Math.Pow(delz, 2) +
                 dely*Math.Pow(delz, 2) + 2*delx*Math.Pow(delz, 2);
            e4 = dely*Math.Pow(delz, 3) + delx*Math.Pow(delz, 3) + delx*dely*Math.Pow(delz, 2) +
                 2*delx*dely*Math.Pow(delz, 2);
            e5 = delx*dely*Math.Pow(delz, 3);
            lambda = 1 - 3.0/14*e2 + 1.0/6*e3 + 1.0/16*Math.Pow(e2, 2) - 3.0/22*e4 - 3.0/44*e2*e3 + 3.0/26*e5 - 5.0/208*Math.Pow(e2, 3) +
                     1.0/24*Math.Pow(e3, 2) + 3.0/104*e2*e4 + 1.0/16*Math.Pow(e2, 2)*e3 - 3.0/38*(e3*e4 + e2*e5);
            // fac has been quartered once per completed step, so the remainder term carries the
            // same weight as the last reduced arguments; 3·sum adds back the split-off terms.
            RD = 3*sum + fac*lambda/(mu*Math.Sqrt(mu));
            return RD;
        }
    }
}
