/*
 * Describes one network burst: its start Timestamp and Duration, the ordered ChannelBurstActivity
 * snapshots taken during it, and a spike count with the frequency derived from it. SetSpikeCount
 * checks its inputs, stores count and mode, then computes SpikeFrequency from them and from the
 * Duration and snapshots already set, so those must be filled in first. Copy makes new snapshot
 * objects rather than sharing them. Write and Read use child elements and nest each snapshot's own
 * XML element inside ChannelActivities.
 */
using System;
using System.Globalization;
using System.Xml;
using System.Collections.Generic;
using System.Linq;

namespace Branelor.NeuroTools
{
    public class NetworkBurst
    {
		private const string name = "NetworkBurst";
		private const int writeVersion = 2;

		public Int64 Timestamp { get; set; }
		public Int64 Duration { get; set; }
		public List<ChannelBurstActivity> ChannelActivities { get; set; }

		/// <summary>
		/// The Mode on how to count spikes
		/// </summary>
		public NetworkBurstDetectorAlgorithm.enSpikeCountMode SpikeCountMode { get; private set; }

		/// <summary>
		/// Number of spikes that were extracted based on SpikeCountMode and the burst boundaries 
		/// </summary>
		public int SpikeCount { get; private set; }

		/// <summary>
		/// The Frequency of the Spikes in Hz based on the SpikeCountingMode
		/// </summary>
		public double SpikeFrequency { get; private set; }


		public NetworkBurst()
		{
			ChannelActivities = new List<ChannelBurstActivity>();
			SpikeCountMode    = NetworkBurstDetectorAlgorithm.enSpikeCountMode.NoSpikesExtracted;
		} /*end ctor*/


		/// <summary>
		/// Sets the SpikeCount based on the mode and calculates the Spike frequency in Hz
		/// </summary>
		/// <param name="count">The nr of spikes extracted</param>
		/// <param name="mode">The mode that was used to extract the spikes</param>
		/// <param name="numberOfChannels">The number of channels</param>
		public void SetSpikeCount(int count, NetworkBurstDetectorAlgorithm.enSpikeCountMode mode, int numberOfChannels)
		{
			// NoSpikesExtracted is accepted only with a count of zero; all checks run before any
			// property changes, so a rejected call leaves the burst as it was.
			if (mode == NetworkBurstDetectorAlgorithm.enSpikeCountMode.NoSpikesExtracted && count != 0) {
				throw new ArgumentException(
					"Mode " + NetworkBurstDetectorAlgorithm.enSpikeCountMode.NoSpikesExtracted + " is only valid for spike count == 0!");
			}

			if (count < 0) {
				throw new ArgumentException("Spike Count cannot be negative!");
			}

			if (numberOfChannels <= 0) {
				throw new ArgumentException("Number of Channels has to be positive");
			}
			// Count and mode are stored before GetSpikeFrequency runs because it reads them from
			// the properties, not from the arguments.
			SpikeCount     = count;
			SpikeCountMode = mode;
			SpikeFrequency = GetSpikeFrequency(numberOfChannels);
		} /*end SetSpikeCount*/


		public void Copy(NetworkBurst source)
		{
			Timestamp = source.Timestamp;
			Duration  = source.Duration;
			ChannelActivities.Clear();
			foreach (var chA in source.ChannelActivities) {
				// Each snapshot gets its own new set, so later edits to either burst do not affect
				// the other.
				var chnew = new ChannelBurstActivity(0, new HashSet<int>());
				chnew.Copy(chA);
				ChannelActivities.Add(chnew);
			}
			SpikeCount     = source.SpikeCount;
			SpikeFrequency = source.SpikeFrequency;
			SpikeCountMode = source.SpikeCountMode;
		} /*end Copy*/


		private double GetSpikeFrequency(int numberOfChannels)
		{
			double frequency = 0;
			// Times are scaled from microseconds to seconds by 1e-6, so the result is in Hz.
			switch (SpikeCountMode) {
				case NetworkBurstDetectorAlgorithm.enSpikeCountMode.NoSpikesExtracted:
					frequency = 0;
					break;
				case NetworkBurstDetectorAlgorithm.enSpikeCountMode.SpikesInParticipatingBursts:
					if (Duration == 0 || SpikeCount <= 0 || ChannelActivities.Count == 0) {
						frequency = 0;
					} else {
						// spikeSum counts each channel active in the first snapshot plus each
						// channel that joins in a later one; spikeActivitySum adds each gap
						// between snapshots times the channels active at its start, and the last
						// snapshot adds no gap. For {1,2} at 0, {1,2,3} at 100000 and {} at
						// 300000: spikeSum = 2 + 1 + 0 = 3, spikeActivitySum = 100000 * 2 + 200000
						// * 3 = 800000.
						var    spikeSum             = ChannelActivities[0].ActiveCount;
						Int64  spikeActivitySum     = 0;
						for (int i = 0; i < ChannelActivities.Count - 1; i++) {
							spikeSum += ChannelActivities[i + 1].BurstingChannels.Except(ChannelActivities[i].BurstingChannels).Count();
							spikeActivitySum += (ChannelActivities[i + 1].Timestamp - ChannelActivities[i].Timestamp) * ChannelActivities[i].ActiveCount;
						}
						if (spikeActivitySum == 0) {
							frequency = 0;
						} else {
							// Spikes beyond the first per channel, divided by active
							// channel-seconds; e.g. SpikeCount 20, spikeSum 5, spikeActivitySum
							// 500000 gives 15 / 0.5 = 30 Hz, never below 0.
							frequency = Math.Max(0, (SpikeCount - spikeSum) / (spikeActivitySum * 1e-6));
						}
					}
					break;
				case NetworkBurstDetectorAlgorithm.enSpikeCountMode.AllSpikesInDuration:
					if (Duration == 0 || SpikeCount <= 0) {
						frequency = 0;
					} else {
						// Spikes per channel per second over the whole burst; e.g. 600 spikes, 60
						// channels and Duration 2000000 give 600 / (60 * 2) = 5 Hz.
						frequency = SpikeCount / (numberOfChannels * Duration * 1e-6);
					}
					break;
				default:
					// Any mode value other than the three handled ones throws.
					throw new ArgumentOutOfRangeException();
			} /*end select*/

			return frequency;
		} /*end GetSpikeFrequency*/


		public void Write(XmlWriter writer)
		{
			writer.WriteStartElement(name);
			writer.WriteAttributeString("Version", writeVersion.ToString());

			writer.WriteElementString("Timestamp", Timestamp.ToString());
			writer.WriteElementString("Duration", Duration.ToString());
			writer.WriteElementString("SpikeCount", SpikeCount.ToString());
			writer.WriteElementString("SpikeCountMode", SpikeCountMode.ToString());
			// Invariant culture keeps the decimal point fixed whatever the machine's locale,
			// matching the parse in Read.
			writer.WriteElementString("SpikeFrequency", SpikeFrequency.ToString(CultureInfo.InvariantCulture));

			writer.WriteStartElement("ChannelActivities");
			writer.WriteAttributeString("Count", ChannelActivities.Count.ToString());
			foreach (var ch in ChannelActivities) {
				ch.Write(writer);
			}
			writer.WriteEndElement();
			writer.WriteEndElement();
		} /*end Write*/


		public void Read(XmlReader reader)
		{
			// Like ChannelBurstActivity.Read, this first advances one node and throws
			// FieldAccessException unless that node is named NetworkBurst.
			reader.Read();
			reader.IsStartElement();
			int version = 0;
			if (name == reader.Name) {
				version = int.Parse(reader.GetAttribute("Version"));
			} else {
				throw new System.FieldAccessException("Cannot read NetworkBurst from file.");
			}
			
			while (reader.Read()) {
				// Only the end of the NetworkBurst element stops the loop; end tags of nested
				// elements pass through.
				if (reader.NodeType == XmlNodeType.EndElement && reader.Name == name)
				{
					break;
				}

				if (reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
					if ("Timestamp" == reader.Name) {
						Timestamp = long.Parse(reader.ReadString());
					} else if ("Duration" == reader.Name) {
						Duration = long.Parse(reader.ReadString());
					} else if ("ChannelActivities" == reader.Name) {
						ChannelActivities.Clear();
						int nr = int.Parse(reader.GetAttribute("Count"));
						// Each nested Read advances itself onto the next ChannelBurstActivity
						// element, so exactly Count snapshots are read; the -1 timestamp is
						// replaced by the parsed one.
						for (int i = 0; i < nr; i++) {
							var ch = new ChannelBurstActivity(-1, new HashSet<int>());
							ch.Read(reader);
							ChannelActivities.Add(ch);
						}
					} else if ("SpikeCount" == reader.Name) {
						SpikeCount = int.Parse(reader.ReadString());
					} else if ("SpikeCountMode" == reader.Name) {
						// The mode is matched by name, the same text Write produces with ToString.
						SpikeCountMode = (NetworkBurstDetectorAlgorithm.enSpikeCountMode)Enum.Parse(typeof(NetworkBurstDetectorAlgorithm.enSpikeCountMode), reader.ReadString());
					} else if ("SpikeFrequency" == reader.Name) {
						SpikeFrequency = double.Parse(reader.ReadString(), CultureInfo.InvariantCulture);
					}
				}
			}
		} /*end Read*/
    }
}
