using System;

namespace Evvarix.Helpers
{
    /// <summary>
    /// 2D vector with the operations the segment intersection needs.
    /// </summary>
    public struct Vector
    {
        public double X, Y;

        public Vector(double x, double y)
        {
            X = x;
            Y = y;
        }

        public static Vector operator -(Vector a, Vector b) { return new Vector(a.X - b.X, a.Y - b.Y); }
        public static Vector operator +(Vector a, Vector b) { return new Vector(a.X + b.X, a.Y + b.Y); }
        /// <summary>Dot product.</summary>
        public static double operator *(Vector a, Vector b) { return a.X * b.X + a.Y * b.Y; }
        public static Vector operator *(double k, Vector a) { return new Vector(k * a.X, k * a.Y); }

        /// <summary>Z component of the cross product.</summary>
        public double Cross(Vector b) { return X * b.Y - Y * b.X; }
    }

    public static class LineSegment
    {
        private const double Eps = 1e-10;

        /// <summary>
        /// True when segment p-p2 meets segment q-q2; intersection is then the meeting point.
        /// Collinear segments count only with considerCollinearOverlapAsIntersect and when they
        /// overlap; intersection is then the start of the overlap.
        /// </summary>
        public static bool LineSegementsIntersect(Vector p, Vector p2, Vector q, Vector q2, out Vector intersection, bool considerCollinearOverlapAsIntersect)
        {
            intersection = new Vector(double.NaN, double.NaN);
            Vector r = p2 - p;
            Vector s = q2 - q;
            double rxs = r.Cross(s);
            double qpxr = (q - p).Cross(r);

            if (Math.Abs(rxs) < Eps && Math.Abs(qpxr) < Eps)
            {
                if (!considerCollinearOverlapAsIntersect)
                    return false;
                double rr = r * r;
                if (rr < Eps)
                    return false;
                // q and q2 projected onto p + t r
                double t0 = ((q - p) * r) / rr;
                double t1 = ((q2 - p) * r) / rr;
                double lo = Math.Max(0, Math.Min(t0, t1));
                double hi = Math.Min(1, Math.Max(t0, t1));
                if (lo > hi)
                    return false;
                intersection = p + lo * r;
                return true;
            }
            // parallel, not collinear
            if (Math.Abs(rxs) < Eps)
                return false;

            double t = (q - p).Cross(s) / rxs;
            double u = qpxr / rxs;
            if (t >= 0 && t <= 1 && u >= 0 && u <= 1)
            {
                intersection = p + t * r;
                return true;
            }
            return false;
        }
    }
}
