/*
 * Checks how the config readers parse XML text. The cases are decimals under a culture that writes
 * commas, two adjacent user elements with no whitespace between them, init and deinit strings
 * after the same document is read twice, and the matrix's field orientation through a write and a
 * read.
 */
using System.Globalization;
using System.Text;
using System.Threading;
using CalriNo.CommonLib.General;
using CalriNo.CommonLib.Protocol;
using Xunit;

namespace CalriNo.Tests.CommonLib
{
    public class ConfigReaderTests
    {
        [Fact]
        public void DecimalPointsReadTheSameInACommaCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // Under de-DE a culture-bound parse would take the point as a group separator, so the
            // asserts show both readers parse independently of the thread culture. The finally
            // block restores the old culture for later tests on this thread.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                CorrTableReader corr = new CorrTableReader();
                corr.FromXML("<Data type=\"CorrTableData\" rev=\"1.0\"><x-axis>10.5, -3</x-axis></Data>");
                Assert.Equal(10.5, ((Point3D)corr[0]).X);

                UserConfigReader user = new UserConfigReader();
                user.FromXML("<Data type=\"UserConfigData\" rev=\"1.0\">\r\n<XGain>1.5</XGain>\r\n<Rotation>0.25</Rotation>\r\n</Data>");
                Assert.Equal(1.5f, user.XGain);
                Assert.Equal(0.25f, user.Rotation);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void AUserSetWithoutWhitespaceKeepsItsFirstValue()
        {
            UserConfigReader user = new UserConfigReader();
            user.FromXML("<Data type=\"UserConfigData\" rev=\"1.0\"><XOff>5</XOff><YOff>6</YOff></Data>");
            // Both offsets must come through, so an element directly followed by the next must
            // neither swallow nor skip it.
            Assert.Equal(new short[] { 5, 6 }, new[] { user.XOffset, user.YOffset });
        }

        [Fact]
        public void LaserInitAndDeinitStringsAreTheDocumentsOnly()
        {
            string xml = "<Data type=\"LaserConfigData\" rev=\"1.0\">\r\n<InitString>ON</InitString>\r\n"
                + "<DeinitString>OFF</DeinitString>\r\n</Data>";
            LaserConfigReader laser = new LaserConfigReader();
            laser.FromXML(xml);
            // Reading the document twice must still leave one entry in each list, so FromXML
            // replaces the strings rather than appending to them.
            laser.FromXML(xml);

            Assert.Equal(new[] { Encoding.ASCII.GetBytes("ON") }, laser.InitStrings.ToArray());
            Assert.Equal(new[] { Encoding.ASCII.GetBytes("OFF") }, laser.DeinitStrings.ToArray());
        }

        [Fact]
        public void FieldOrientationSurvivesWritingAndReadingTheMatrix()
        {
            PerformanceMatrixData written = new PerformanceMatrixData();
            written.FieldOrientation = 90;

            PerformanceMatrixData read = new PerformanceMatrixData();
            read.FromXML(written.ToXML());
            Assert.Equal((ushort)90, read.FieldOrientation);
        }
    }
}
