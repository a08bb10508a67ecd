/*
 * Round-trips Burst and NetworkBurst through XML and checks that every field survives. It also
 * reads a hand-written NetworkBurst whose channel activities mix the element-based version 1
 * layout with the attribute-based version 2 layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace Branelor.NeuroTools.Tests
{
    public class ResultsXmlTests
    {
        /// <summary>
        /// Lets a test hand in any Write method as the delegate; the writer is disposed before a
        /// reader is opened on its text.
        /// </summary>
        private static XmlReader Written(Action<XmlWriter> write)
        {
            var text = new StringWriter();
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { Indent = true }))
            {
                write(writer);
            }
            return XmlReader.Create(new StringReader(text.ToString()));
        }

        [Fact]
        public void BurstAndNetworkBurstReadBackEqual()
        {
            var burst = new Burst(300000, 20000, 5, false);
            var burstRead = new Burst();
            burstRead.Read(Written(burst.Write));
            Assert.Equal((300000L, 20000L, 5, false), (burstRead.Timestamp, burstRead.Duration, burstRead.SpikeCount, burstRead.Finished));

            var network = new NetworkBurst { Timestamp = 1000, Duration = 3000 };
            network.ChannelActivities.Add(new ChannelBurstActivity(1000, new HashSet<int> { 4, 2 }));
            network.ChannelActivities.Add(new ChannelBurstActivity(2000, new HashSet<int> { 2, 4, 7 }));
            network.ChannelActivities.Add(new ChannelBurstActivity(4000, new HashSet<int>()));
            // 30 spikes over 3 channels and 3000 µs give 30 / (3 × 0.003) ≈ 3333.3, the frequency
            // checked after reading.
            network.SetSpikeCount(30, NetworkBurstDetectorAlgorithm.enSpikeCountMode.AllSpikesInDuration, 3);
            var copy = new NetworkBurst();
            // The copy is made before the original is changed, and the read-back sets below show
            // "2 4", without channel 9, so the copy kept its own set.
            copy.Copy(network);
            network.ChannelActivities[0].BurstingChannels.Add(9);

            var read = new NetworkBurst();
            read.Read(Written(copy.Write));

            Assert.Equal((1000L, 3000L, 30), (read.Timestamp, read.Duration, read.SpikeCount));
            Assert.Equal(NetworkBurstDetectorAlgorithm.enSpikeCountMode.AllSpikesInDuration, read.SpikeCountMode);
            Assert.Equal(30 / (3 * 0.003), read.SpikeFrequency, 9);
            Assert.Equal(new[] { 1000L, 2000L, 4000L }, read.ChannelActivities.Select(a => a.Timestamp));
            // Hash sets have no defined order, so channels are sorted before joining; an empty set
            // joins to "".
            Assert.Equal(new[] { "2 4", "2 4 7", "" }, read.ChannelActivities.Select(a => string.Join(" ", a.BurstingChannels.OrderBy(c => c))));
        }

        [Fact]
        public void NetworkBurstReadsVersion1ChannelActivities()
        {
            // The first activity uses nested version 1 elements and the second uses version 2
            // attributes, so one list must accept both layouts.
            const string xml =
                "<NetworkBurst Version=\"1\"><Timestamp>1500</Timestamp><Duration>700</Duration>" +
                "<ChannelActivities Count=\"2\">" +
                "<ChannelBurstActivity Version=\"1\"><Timestamp>1500</Timestamp><BurstingChannels Count=\"2\">" +
                "<BurstingChannel>3</BurstingChannel><BurstingChannel>5</BurstingChannel></BurstingChannels></ChannelBurstActivity>" +
                "<ChannelBurstActivity Version=\"2\" Timestamp=\"2200\" ChannelCount=\"0\" Channels=\"\" />" +
                "</ChannelActivities></NetworkBurst>";

            var read = new NetworkBurst();
            read.Read(XmlReader.Create(new StringReader(xml)));

            Assert.Equal((1500L, 700L), (read.Timestamp, read.Duration));
            Assert.Equal(new[] { 1500L, 2200L }, read.ChannelActivities.Select(a => a.Timestamp));
            Assert.Equal(new[] { 3, 5 }, read.ChannelActivities[0].BurstingChannels.OrderBy(c => c));
            // An empty Channels attribute with ChannelCount 0 reads as an empty set.
            Assert.Empty(read.ChannelActivities[1].BurstingChannels);
        }
    }
}
