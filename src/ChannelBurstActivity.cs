/*
 * Holds one moment of burst activity, a timestamp and the set of channel numbers bursting then,
 * and moves it to and from XML. Write always emits the attribute form tagged version 2. Read
 * accepts that form or the older version 1 layout of child elements, which it hands to
 * ReadVersion1. Copy and Read refill the existing set rather than replacing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Branelor.NeuroTools
{
	public class ChannelBurstActivity
	{
		private const string name = "ChannelBurstActivity";
		private const int writeVersion = 2;
		
		public Int64 Timestamp { get; set; }

		/// <summary>
		/// The number of active/burstingChannels at this specific moment
		/// </summary>
		public Int32 ActiveCount { get { return BurstingChannels.Count; } } 

		public HashSet<int> BurstingChannels { get; } 

		/// <summary>
		/// The given set itself is kept, not a copy, so later changes the caller makes to it show
		/// up in BurstingChannels and ActiveCount.
		/// </summary>
		public ChannelBurstActivity(Int64 timestamp, HashSet<int> burstingChannels)
		{
			Timestamp = timestamp;
			BurstingChannels = burstingChannels;
		} /*end ctor*/


		public void Copy(ChannelBurstActivity source)
		{
			Timestamp = source.Timestamp;
			// Clearing first leaves exactly the source's channels in the set object already held
			// here.
			BurstingChannels.Clear();
			foreach (int i in source.BurstingChannels) {
				BurstingChannels.Add(i);
			}
		} /*end Copy*/


		public void Write(XmlWriter writer)
		{
			writer.WriteStartElement(name);
			writer.WriteAttributeString("Version", writeVersion.ToString());

			writer.WriteAttributeString("Timestamp", Timestamp.ToString());
			writer.WriteAttributeString("ChannelCount", BurstingChannels.Count.ToString());
			// Channels are sorted ascending and space-separated, so {7, 2, 5} is written as "2 5
			// 7".
			writer.WriteAttributeString("Channels", string.Join<int>(" ", BurstingChannels.OrderBy(x => x)));
			
			writer.WriteEndElement();
		} /*end Write*/


		public void Read(XmlReader reader)
		{
			// Advances one node first, so the reader must sit just before this element; any other
			// element name throws FieldAccessException.
			reader.Read();
			reader.IsStartElement();
			int version = 0;
			if (name == reader.Name) {
				version = int.Parse(reader.GetAttribute("Version"));
			} else {
				throw new System.FieldAccessException("Cannot read ChannelBurstActivity from file.");
			}

			// Parsing according to version
			if (version == 1) {
				ReadVersion1(reader);
			} else {
				BurstingChannels.Clear();
				Timestamp = long.Parse(reader.GetAttribute("Timestamp"));
				var count = int.Parse(reader.GetAttribute("ChannelCount"));
				var string_channels = reader.GetAttribute("Channels");
				// An empty or missing Channels attribute leaves the set empty instead of reaching
				// int.Parse.
				if (!string.IsNullOrEmpty(string_channels)) {
					var splits = string_channels.Split(' ');
					foreach (var split in splits) {
						BurstingChannels.Add(int.Parse(split));
					}
				}
			}
		} /*end Read*/


		private void ReadVersion1(XmlReader reader)
		{
			while (reader.Read()) {
				if (reader.NodeType == XmlNodeType.EndElement && reader.Name == name)
				{
					break;
				}
				if (reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement) {
					if ("Timestamp" == reader.Name) {
						Timestamp = long.Parse(reader.ReadString());
					} else if ("BurstingChannels" == reader.Name) {
						BurstingChannels.Clear();
						int nr = int.Parse(reader.GetAttribute("Count"));
						for (int i = 0; i < nr; i++) {
							// Each of the Count channels is found by skipping forward to the next
							// BurstingChannel element.
							reader.ReadToFollowing("BurstingChannel");
							var ch = int.Parse(reader.ReadString());
							BurstingChannels.Add(ch);
						}
					}
				}
			}
		} /*end ReadVersion1*/
	}
}
