/*
 * Checks the common library's file and wire formats. IdentifyReader picks a reader class from the
 * Data element's type attribute. AdminConfigData and both packet classes must survive a write
 * followed by a read. Packets with a damaged or cut header fall back to empty fields, and
 * SharedArrayList counts how often an entry is shared. Each test builds its own objects and shares
 * no state with the others.
 */
using System;
using System.IO;
using System.Net;
using CalriNo.CommonLib.Extension;
using CalriNo.CommonLib.Protocol;
using Xunit;

namespace CalriNo.Tests.CommonLib
{
    public class IdentifyReaderTests
    {
        [Theory]
        [InlineData("AdminData", typeof(AdminConfigData))]
        [InlineData("ControlConfigData", typeof(ControlConfigReader))]
        [InlineData("LaserConfigData", typeof(LaserConfigReader))]
        [InlineData("LensConfigData", typeof(LensConfigReader))]
        [InlineData("UserConfigData", typeof(UserConfigReader))]
        [InlineData("CorrTableData", typeof(CorrTableReader))]
        [InlineData("PerformanceMatrixData", typeof(PerformanceMatrixData))]
        [InlineData("JobData", null)]
        public void ReaderFollowsTheDataType(string type, Type expected)
        {
            // A real file is needed because IdentifyConfigurationFile takes a path; the finally
            // block removes it even when the assertion fails.
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, "<?xml version=\"1.0\"?>\r\n<Data type=\"" + type + "\" rev=\"1.0\"></Data>");
                BaseConfig config = IdentifyReader.IdentifyConfigurationFile(path);
                // A type with no matching reader, such as JobData, must give null, so a null
                // config is mapped to a null type before comparing.
                Assert.Equal(expected, config == null ? null : config.GetType());
            }
            finally
            {
                File.Delete(path);
            }
        }
    }

    public class AdminConfigDataTests
    {
        [Fact]
        public void WrittenAndReadBackKeepsChannelsBroadcastAndSettings()
        {
            AdminConfigData written = new AdminConfigData();
            written.DPort = 13200;
            written.ControlFile = "MyControl";
            written.PPort = 13201;
            written.EPort = 13202;
            written.APort = 13203;
            written.BPort = 13300;
            written.Address = "239.1.2.3";
            written.FriendlyName = "Bench";
            written.LocalMode = true;
            written.Client = "LANStream";

            AdminConfigData read = new AdminConfigData();
            // Reading into a fresh object means every asserted value must have come through the
            // XML text, not from the writer's fields.
            read.FromXML(written.ToXML());

            // The five ports are compared as one array, so two channels swapped on the way show up
            // as a single failure.
            Assert.Equal(new ushort[] { 13200, 13201, 13202, 13203, 13300 },
                new[] { read.DPort, read.PPort, read.EPort, read.APort, read.BPort });
            Assert.Equal("MyControl", read.ControlFile);
            Assert.Equal("239.1.2.3", read.Address);
            Assert.Equal("Bench", read.FriendlyName);
            Assert.True(read.LocalMode);
            Assert.Equal("LANStream", read.Client);
        }
    }

    public class PacketTests
    {
        [Fact]
        public void TransmitPacketRoundTripsAndRefusesWrongMagic()
        {
            TransmitPacket sent = new TransmitPacket();
            sent.Address = IPAddress.Parse("10.1.2.3");
            sent.RequestAddress = IPAddress.Parse("10.4.5.6");
            sent.Opcode = (uint)RemoteCommands.Job;
            sent.Data = new byte[] { 1, 2, 3 };
            sent.DataSize = 3;
            byte[] bytes = sent.ToBytes();

            TransmitPacket read = new TransmitPacket(bytes);
            Assert.Equal(IPAddress.Parse("10.1.2.3"), read.Address);
            Assert.Equal(IPAddress.Parse("10.4.5.6"), read.RequestAddress);
            Assert.Equal((uint)RemoteCommands.Job, read.Opcode);
            Assert.Equal(new byte[] { 1, 2, 3 }, read.Data);

            // Overwriting the first byte breaks the packet's leading marker; the constructor then
            // leaves Opcode at 0 and Data null instead of reading the rest.
            bytes[0] = (byte)'X';
            TransmitPacket refused = new TransmitPacket(bytes);
            Assert.Equal(0u, refused.Opcode);
            Assert.Null(refused.Data);
        }

        [Fact]
        public void TransmitPacketCutInsideAHeaderFieldKeepsTheWholeFields()
        {
            TransmitPacket sent = new TransmitPacket();
            sent.Opcode = (uint)RemoteCommands.Job;
            byte[] bytes = sent.ToBytes();
            // Every length from 1 byte up to one short of the whole packet is tried. The expected
            // value says a cut below 28 bytes leaves Opcode at 0 and from 28 on reads Job, so a
            // field counts only when all its bytes arrived.
            for (int n = 1; n < bytes.Length; n++)
            {
                byte[] cut = new byte[n];
                Array.Copy(bytes, cut, n);
                TransmitPacket read = new TransmitPacket(cut);
                Assert.Equal(n >= 28 ? (uint)RemoteCommands.Job : 0u, read.Opcode);
            }
        }

        [Fact]
        public void TransmitPacketHeaderCarriesTheSizeOfItsData()
        {
            TransmitPacket sent = new TransmitPacket();
            sent.Data = new byte[] { 1, 2, 3 };
            // DataSize is not set here, so ToBytes must take the size from Data itself for the
            // three bytes to come back.
            Assert.Equal(new byte[] { 1, 2, 3 }, new TransmitPacket(sent.ToBytes()).Data);

            sent.Data = null;
            sent.DataSize = 3;
            // With no data the header carries 0 even though DataSize was set to 3, so the size
            // written follows Data, not the DataSize field.
            Assert.Equal(0u, new TransmitPacket(sent.ToBytes()).DataSize);
        }

        [Fact]
        public void ServerAdPacketRoundTripsAndRefusesWrongMagic()
        {
            ServerAdPacket sent = new ServerAdPacket();
            sent.Address = IPAddress.Parse("10.1.2.3");
            sent.RequestAddress = IPAddress.Parse("0.0.0.0");
            sent.Opcode = ServerAdData.StatList;
            sent.Data = new byte[] { 9, 8 };
            sent.DataSize = 2;
            byte[] bytes = sent.ToBytes();

            ServerAdPacket read = new ServerAdPacket(bytes);
            Assert.Equal(IPAddress.Parse("10.1.2.3"), read.Address);
            Assert.Equal(ServerAdData.StatList, read.Opcode);
            Assert.Equal(new byte[] { 9, 8 }, read.Data);

            // Changing only the fourth byte is enough for ServerAdPacket to refuse the header and
            // leave Opcode at 0.
            bytes[3] = (byte)'t';
            Assert.Equal(0u, new ServerAdPacket(bytes).Opcode);
        }
    }

    public class SharedArrayListTests
    {
        [Fact]
        public void EntryAddedTwiceIsSharedAndDroppedOnLastRemove()
        {
            SharedArrayList list = new SharedArrayList();
            // CalcId gives the same id for the same address and port text, which lets separate
            // callers find one shared entry.
            int id = SharedArrayList.CalcId("239.255.0.1" + "12204");
            Assert.Equal(id, SharedArrayList.CalcId("239.255.0.1" + "12204"));

            // Add with only an id returns -1 while no entry has that id; it shares existing
            // entries and never creates one.
            Assert.Equal(-1, list.Add(id));
            object receiver = new object();
            list.Add(receiver, id);
            // The second Add finds the entry by id, raises its share count to 2 and returns its
            // index.
            int index = list.Add(id);

            Assert.Equal(list.IndexOf(id), index);
            Assert.Same(receiver, list[index]);
            Assert.Equal(2, list.ShareCountAt(index));

            // The first RemoveAt only drops the count to 1 and keeps the entry at the same index;
            // the second removes it, so IndexOf then gives -1.
            list.RemoveAt(index);
            Assert.Equal(index, list.IndexOf(id));
            Assert.Equal(1, list.ShareCountAt(index));

            list.RemoveAt(index);
            Assert.Equal(-1, list.IndexOf(id));
        }
    }
}
