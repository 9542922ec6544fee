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
        public void LaserInitAndDeinitStringsAreTheDocumentsOnly()
        {
            string xml = "<Data type=\"LaserConfigData\" rev=\"1.0\">\r\n<InitString>ON</InitString>\r\n"
                + "<DeinitString>OFF</DeinitString>\r\n</Data>";
            LaserConfigReader laser = new LaserConfigReader();
            laser.FromXML(xml);
            laser.FromXML(xml);

            Assert.Equal(new[] { Encoding.ASCII.GetBytes("ON") }, laser.InitStrings.ToArray());
            Assert.Equal(new[] { Encoding.ASCII.GetBytes("OFF") }, laser.DeinitStrings.ToArray());
        }
    }
}
