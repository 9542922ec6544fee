/*
 * A mutable 3D point with public X, Y and Z fields; the operators, Abs and Distance work component
 * by component and return new Point3D objects without changing their inputs.
 */
using System;

namespace CalriNo.CommonLib.General
{
    public class Point3D
    {
        public Point3D( double pdX, double pdY, double pdZ)
        {
            X = pdX;
            Y = pdY;
            Z = pdZ;
        }

        public double X;
        public double Y;
        public double Z;

        public static Point3D operator -(Point3D point1, Point3D point2)
        {
            return new Point3D(point1.X - point2.X, point1.Y - point2.Y, point1.Z - point2.Z);
        }

        public static Point3D operator +(Point3D point1, Point3D point2)
        {
            return new Point3D(point1.X + point2.X, point1.Y + point2.Y, point1.Z + point2.Z);
        }

        public static Point3D Abs(Point3D point)
        {
            return new Point3D(Math.Abs(point.X), Math.Abs(point.Y), Math.Abs(point.Z));
        }

        /// <summary>
        /// Euclidean distance over all three axes, for example 5 between (0,0,0) and (3,4,0).
        /// </summary>
        public static double Distance(Point3D point1, Point3D point2)
        {
            return Math.Sqrt((point2.X - point1.X) * (point2.X - point1.X) + (point2.Y - point1.Y) * (point2.Y - point1.Y) + (point2.Z - point1.Z) * (point2.Z - point1.Z));
        }
    }
}
