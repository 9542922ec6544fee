/*
 * Holds a 3x3 matrix in a nine-element array, row-major (index 3*row+column), for 2D affine
 * transforms: A, B and Xo form the first row, C, D and Yo the second, and the setters put 0,0,1 in
 * the third. SetMatrix or ModifyMatrix load a transform, operator * chains two, SetToInverse
 * builds the reverse and ApplyTransform maps a point's X and Y.
 */
using System;

namespace CalriNo.CommonLib.General
{
    public class Matrix
    {
        private double[] m_dC = new double[9];
        /// <summary>
        /// A new matrix is all zeros, not the identity, so it maps every point to the origin until
        /// a setter runs.
        /// </summary>
        public Matrix()
        {
            Array.Clear(m_dC, 0, 9);
        }

        /// <summary>
        /// Raw access by index 0 to 8; other indexes throw IndexOutOfRangeException. Writes here
        /// can change the third row, which ApplyTransform ignores but IsIdentity, SetToInverse and
        /// operator * use.
        /// </summary>
        public double this[int index]
        {
            get
            {
                return m_dC[index];
            }
            set
            {
                m_dC[index] = value;
            }
        }

        /// <summary>
        /// A and B scale X and Y into the new X, C and D into the new Y, and Xo and Yo (indexes 2
        /// and 5) are the offsets added afterwards.
        /// </summary>
        public double A
        {
            get
            {
                return m_dC[0];
            }
        }

        public double B
        {
            get
            {
                return m_dC[1];
            }
        }

        public double C
        {
            get
            {
                return m_dC[3];
            }
        }

        public double D
        {
            get
            {
                return m_dC[4];
            }
        }

        public double Xo
        {
            get
            {
                return m_dC[2];
            }
        }

        public double Yo
        {
            get
            {
                return m_dC[5];
            }
        }

        public void SetToIdentity()
        {
            Array.Clear(m_dC, 0, 9);
            m_dC[0] = 1;
            m_dC[4] = 1;
            m_dC[8] = 1;
        }

        /// <summary>
        /// Values are compared exactly, so rounding left by SetToInverse or operator * can make a
        /// near-identity matrix return false.
        /// </summary>
        public bool IsIdentity()
        {
            if (m_dC[0] == 1 && m_dC[1] == 0 && m_dC[2] == 0 &&
                m_dC[3] == 0 && m_dC[4] == 1 && m_dC[5] == 0 &&
                m_dC[6] == 0 && m_dC[7] == 0 && m_dC[8] == 1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns a new matrix and leaves this one unchanged, using signed cofactors times the
        /// reciprocal of the determinant. Example: A=2, D=2, Xo=10 gives determinant 4, dDet 0.25
        /// and a result with A=0.5, D=0.5, Xo=-5, so (2x+10)*0.5-5 = x.
        /// </summary>
        public Matrix SetToInverse()
        {
            // For a singular matrix this is a double division by zero, which does not throw; every
            // entry becomes infinity or NaN.
            double dDet = 1.0 / ((m_dC[0] * ((m_dC[4] * m_dC[8]) - (m_dC[5] * m_dC[7]))) -
                                 (m_dC[1] * ((m_dC[3] * m_dC[8]) - (m_dC[5] * m_dC[6]))) +
                                 (m_dC[2] * ((m_dC[3] * m_dC[7]) - (m_dC[4] * m_dC[6]))));
            Matrix o2DMatrix = new Matrix();
            o2DMatrix[ 0] = dDet *  ((m_dC[4] * m_dC[8]) - (m_dC[5] * m_dC[7])); 
            o2DMatrix[ 1] = dDet * -((m_dC[1] * m_dC[8]) - (m_dC[2] * m_dC[7]));
            o2DMatrix[ 2] = dDet *  ((m_dC[1] * m_dC[5]) - (m_dC[2] * m_dC[4]));
            o2DMatrix[ 3] = dDet * -((m_dC[3] * m_dC[8]) - (m_dC[5] * m_dC[6]));
            o2DMatrix[ 4] = dDet *  ((m_dC[0] * m_dC[8]) - (m_dC[2] * m_dC[6]));
            o2DMatrix[ 5] = dDet * -((m_dC[0] * m_dC[5]) - (m_dC[2] * m_dC[3]));
            o2DMatrix[ 6] = dDet *  ((m_dC[3] * m_dC[7]) - (m_dC[4] * m_dC[6]));
            o2DMatrix[ 7] = dDet * -((m_dC[0] * m_dC[7]) - (m_dC[1] * m_dC[6]));
            o2DMatrix[ 8] = dDet *  ((m_dC[0] * m_dC[4]) - (m_dC[1] * m_dC[3]));
            return o2DMatrix;
        }

        public void SetMatrix(double A, double B, double C, double D, double Xo, double Yo)
        {
            // The homogeneous row is 0,0,1, as in ModifyMatrix, so the result can be inverted.
            Array.Clear(m_dC, 0, 9);
            m_dC[0] = A;
            m_dC[1] = B;
            m_dC[2] = Xo;
            m_dC[3] = C;
            m_dC[4] = D;
            m_dC[5] = Yo;
            m_dC[8] = 1;
        }

        /// <summary>
        /// Expects the order A, B, C, D, Xo, Yo, so the offsets come from indexes 4 and 5; a
        /// shorter array throws IndexOutOfRangeException.
        /// </summary>
        public void SetMatrix(double[] affineTransform)
        {
            Array.Clear(m_dC, 0, 9);
            m_dC[0] = affineTransform[0];
            m_dC[1] = affineTransform[1];
            m_dC[2] = affineTransform[4];
            m_dC[3] = affineTransform[2];
            m_dC[4] = affineTransform[3];
            m_dC[5] = affineTransform[5];
            m_dC[8] = 1;
        }

        /// <summary>
        /// Rotation is in degrees and earlier contents are discarded: X' = sx*cos*x + sy*sin*y +
        /// offsetX and Y' = -sx*sin*x + sy*cos*y + offsetY. With rotation 90 and scales 1, the
        /// point (1,0) maps to (0,-1).
        /// </summary>
        public void ModifyMatrix(double pdScaleX, double pdScaleY, double pdOffsetX, double pdOffsetY, double pdRotation)
        {
            Array.Clear(m_dC, 0, 9);
            double dCos;
            double dSin;

            dCos = 1;
            dSin = 0;
            // Exact values for these angles avoid the rounding of Math.Cos and Math.Sin, whose
            // cosine of pi/2 is tiny but not 0; other angles, including -90 or 450, use the
            // general formula.
            if (pdRotation == 90)
            {
                dCos = 0;
                dSin = 1;
            }
            else if (pdRotation == 180)
            {
                dCos = -1;
                dSin = 0;
            }
            else if (pdRotation == 270)
            {
                dCos = 0;
                dSin = -1;
            }
            else if (pdRotation != 0)
            {
                double dTheta = pdRotation * (Math.PI / 180.0);
                dCos = Math.Cos(dTheta);
                dSin = Math.Sin(dTheta);
            }
            m_dC[0] = pdScaleX * dCos;
            m_dC[1] = pdScaleY * dSin;
            m_dC[2] = pdOffsetX;
            m_dC[3] = pdScaleX * -dSin;
            m_dC[4] = pdScaleY * dCos;
            m_dC[5] = pdOffsetY;
            m_dC[8] = 1;
        }

        /// <summary>
        /// The result is poSource2 times poSource1 (entry i,j sums poSource2[i,k]*poSource1[k,j]),
        /// so ApplyTransform on it applies poSource1 first. Example: translation Xo=10 as poSource1
        /// and scale 2 as poSource2 send x to 2(x+10). The zeroed new matrix is needed for the +=
        /// sums.
        /// </summary>
        public static Matrix operator *(Matrix poSource1, Matrix poSource2)
        {
            Matrix o2DMatrix = new Matrix();
    
			for (int i=0; i<3; i++)
			{
				for (int j=0; j<3; j++)
				{
					for (int k=0; k<3; k++)
					{
                        o2DMatrix[3*i+j] += poSource1[3*k+j] * poSource2[3*i+k];
					}
				}
			}
            return o2DMatrix;
        }

        /// <summary>
        /// Only the first two rows are used; the input's Z is ignored, the returned Z is always 0
        /// and poPt is not changed.
        /// </summary>
        public Point3D ApplyTransform(Point3D poPt)
        {
            Point3D oRetPt = new Point3D(0.0, 0.0, 0.0);
            oRetPt.X = m_dC[0] * poPt.X + m_dC[1] * poPt.Y + m_dC[2];
            oRetPt.Y = m_dC[3] * poPt.X + m_dC[4] * poPt.Y + m_dC[5];
            return oRetPt;
        }

    }
}
