/*
 * Checks XmlUtil.UpdateXML on a file and on a reader/writer pair; it replaces the section named by
 * a comma-separated element path. Also checks how Matrix is built, inverted and rotated, using
 * small worked values.
 */
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using CalriNo.CommonLib.General;
using Xunit;

namespace CalriNo.Tests.CommonLib
{
    public class XmlUtilTests
    {
        [Fact]
        public void UpdateBlockedByALeftoverCopyKeepsTheFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            try
            {
                string file = Path.Combine(dir, "AdminConfig.xml");
                File.WriteAllText(file, "<Data><Settings><FriendlyName>LEC-1</FriendlyName></Settings></Data>");
                // A leftover AdminConfig_Read.xml next to the target makes UpdateXML return false,
                // and the original file must still hold LEC-1.
                File.WriteAllText(Path.Combine(dir, "AdminConfig_Read.xml"), "<Data><Settings><FriendlyName>OLD</FriendlyName></Settings></Data>");
                Assert.False(XmlUtil.UpdateXML(file, "Data,Settings", "<Settings><FriendlyName>LEC-2</FriendlyName></Settings>"));
                Assert.Contains("LEC-1", File.ReadAllText(file));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void UpdateReplacesAnEmptySection()
        {
            StringWriter output = new StringWriter();
            // The update runs on a task with a 5 second wait, so an update that never finishes on
            // the self-closing Settings element fails the test instead of blocking the run.
            Task update = Task.Run(() =>
            {
                XmlTextWriter writer = new XmlTextWriter(output);
                XmlUtil.UpdateXML(new XmlTextReader(new StringReader("<Data><Settings/><Broadcast>1</Broadcast></Data>")),
                    writer, "Data,Settings", "<Settings><FriendlyName>LEC-2</FriendlyName></Settings>");
                writer.Flush();
            });
            Assert.True(update.Wait(5000));
            // The empty element is replaced in place, and the Broadcast sibling after it is copied
            // through unchanged.
            Assert.Equal("<Data><Settings><FriendlyName>LEC-2</FriendlyName></Settings><Broadcast>1</Broadcast></Data>", output.ToString());
        }
    }

    public class MatrixTests
    {
        [Fact]
        public void SetMatrixGivesAnInvertibleMatrix()
        {
            Matrix matrix = new Matrix();
            matrix.SetMatrix(2, 0, 0, 4, 10, 20);
            // The asserted (1,1) fits a forward map of x to 2x+10 and y to 4y+20: 2·1+10 is 12 and
            // 4·1+20 is 24, so the inverse brings (12,24) back.
            Point3D point = matrix.SetToInverse().ApplyTransform(new Point3D(12, 24, 0));
            Assert.Equal(new double[] { 1, 1 }, new[] { point.X, point.Y });
            // The array overload must build the same matrix as the six-argument one.
            matrix.SetMatrix(new double[] { 2, 0, 0, 4, 10, 20 });
            point = matrix.SetToInverse().ApplyTransform(new Point3D(12, 24, 0));
            Assert.Equal(new double[] { 1, 1 }, new[] { point.X, point.Y });
        }

        [Fact]
        public void NegativeRotationTurnsTheOtherWay()
        {
            Matrix matrix = new Matrix();
            matrix.ModifyMatrix(1, 1, 0, 0, -30);
            // A -30 degree turn gives B = -0.5 and C = 0.5, the sine of -30 degrees and its
            // negative, checked to 9 decimal places.
            Assert.Equal(-0.5, matrix.B, 9);
            Assert.Equal(0.5, matrix.C, 9);
        }
    }
}
