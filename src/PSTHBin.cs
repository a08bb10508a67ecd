/*
 * Extends a Bucket with its place in the bin sequence and the number of triggers its count was
 * collected over, and derives a mean count per trigger and a per-second rate from them. Bins come
 * from either constructor, CreateFromBucket or CreateCopy; Write and Read keep every field as
 * attributes of one empty element.
 */
using System;
using Branelor.MathTools.Statistics;
using System.Xml;

namespace Branelor.NeuroTools
{
    public class PSTHBin : Bucket 
	{
		private const string name = "PSTHBin";
		private const int writeVersion = 1;

		/// <summary>
		/// The index of the Bin
		/// </summary>
		public Int32 BinIndex { get; internal set; }

		/// <summary>
		/// The number of trials/triggers
		/// </summary>
		public Int32 TriggerCount { get; internal set; }

		/// <summary>
		/// Number of Spikes per second
		/// </summary>
		public double SpikesPerSecond
		{
			get
			{
				// Width is taken as microseconds; e.g. a mean of 3 over a Width of 1000 gives 3 /
				// 0.001 = 3000 per second, and a Width of 0 or less gives 0.
				return Width > 0 
					? MeanSpikeCount / (Width * 1e-6) 
					: 0.0;
			}
		}

		/// <summary>
		/// Mean Count of Spikes
		/// </summary>
		public double MeanSpikeCount
		{
			get
			{
				// The cast makes the division fractional, so Count 7 over 2 triggers gives 3.5,
				// and zero triggers gives 0 instead of dividing by zero.
				return TriggerCount > 0
					? Count / (double)TriggerCount
					: 0.0;
			}
		}


		/// <summary>
		/// BinIndex and TriggerCount stay 0 here, so MeanSpikeCount and SpikesPerSecond read 0
		/// until TriggerCount is set.
		/// </summary>
		public PSTHBin(Int64 lowerBound, Int64 upperBound, Int64 count = 0)
			: base(lowerBound, upperBound, count)
		{
		} /*end ctor*/


		public PSTHBin(Int32 index, int triggerCount, Int64 lowerBound, Int64 upperBound, Int64 count = 0)
			: base(lowerBound, upperBound, count)
		{
			BinIndex = index;
			TriggerCount = triggerCount;
		} /*end ctor*/


		public PSTHBin CreateCopy()
		{
			return new PSTHBin(LowerBound, UpperBound, Count) {BinIndex = BinIndex, TriggerCount = TriggerCount};
		}


		internal static PSTHBin CreateFromBucket(Bucket b, Int32 index, Int32 triggerCount)
		{
			return new PSTHBin(b.LowerBound, b.UpperBound, b.Count) {BinIndex = index, TriggerCount = triggerCount};
		} /*end CreateFromBucket*/


		public void Write(XmlWriter writer)
		{
			writer.WriteStartElement(name);
			writer.WriteAttributeString("Version", writeVersion.ToString());
			writer.WriteAttributeString("BinIndex", BinIndex.ToString());
			writer.WriteAttributeString("TriggerCount", TriggerCount.ToString());
			writer.WriteAttributeString("LowerBound", LowerBound.ToString());
			writer.WriteAttributeString("UpperBound", UpperBound.ToString());
			writer.WriteAttributeString("Count", Count.ToString());

			writer.WriteEndElement();

		} /*end Write*/


		public void Read(XmlReader reader)
		{
			// Unlike the other readers this one does not advance first: the reader must already
			// sit on the PSTHBin element, else FieldAccessException is thrown.
			reader.IsStartElement();
			if (name == reader.Name) {
				int version = int.Parse(reader.GetAttribute("Version"));
			} else {
				throw new System.FieldAccessException("Cannot read PSTHBin from file.");
			}

			// With the reader on the PSTHBin start element, the first pass reads all five
			// attributes and breaks without moving the reader further.
			do {
				if (reader.NodeType != XmlNodeType.Element || reader.Name != name)
					continue;

				BinIndex     = int.Parse(reader.GetAttribute("BinIndex"));
				TriggerCount = int.Parse(reader.GetAttribute("TriggerCount"));
				LowerBound   = int.Parse(reader.GetAttribute("LowerBound"));
				UpperBound   = int.Parse(reader.GetAttribute("UpperBound"));
				Count        = int.Parse(reader.GetAttribute("Count"));

				break;
			} while (reader.Read());

		} /*end Read*/
	}
}
