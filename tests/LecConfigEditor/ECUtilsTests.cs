using Xunit;

namespace CalriNo.Tests.LecConfigEditor
{
    public class ECUtilsTests
    {
        // A skip count passes over the earlier matches, their end tags included.
        [Fact]
        public void ReadFromXMLReturnsTheMatchAfterTheSkippedOnes()
        {
            string name;
            ECUtils.ReadFromXML("<LECList><LEC name='LEC-1'>127.0.0.1</LEC><LEC name='LEC-2'>127.0.0.2</LEC></LECList>", 1, "LEC", "name", out name);
            Assert.Equal("LEC-2", name);
        }
    }
}
