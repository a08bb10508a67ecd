using System;
using System.Xml;

namespace Branelor.NeuroTools
{
    /// <summary>
    /// One burst as produced by the detector: start time, length and spike count, with Finished
    /// marking that no further spikes will be added.
    /// </summary>
    public class Burst
    {
        // Serialization version, increment on format change
        private const int writeVersion = 1;

        // Name of this section in the file
        private const string name = "Burst";

        public long Timestamp { get; set; }

        public long Duration { get; set; }

        public int SpikeCount { get; set; }

        public bool Finished { get; set; }

        public double SpikeFrequency
        {
            get
            {
                // Abbrevation of Duration to (Duration = 0) is neccessary because otherwise the Division by zero issue would occure in both cases. (negative Duration not possible and will result to the same problem)
                if (Duration != 0 && SpikeCount > 0) return (SpikeCount - 1) / (Duration * 1e-6);
                return 0;
            }
        }

        public Burst()
        {
        }

        public Burst(long timeStamp, long duration, int spikeCount, bool finished = true)
        {
            Timestamp = timeStamp;
            Duration = duration;
            SpikeCount = spikeCount;
            Finished = finished;
        }

        /// <summary>
        /// Copies field by field so the target instance keeps its identity for anyone holding a
        /// reference to it.
        /// </summary>
        public void Copy(Burst source)
        {
            Timestamp = source.Timestamp;
            Duration = source.Duration;
            SpikeCount = source.SpikeCount;
            Finished = source.Finished;
        }

        /// <summary>
        /// Writes a single self-closing element whose attributes match what Read parses back.
        /// </summary>
        public void Write(XmlWriter writer)
        {
            writer.WriteStartElement(name);
            writer.WriteAttributeString("Version", writeVersion.ToString());

            writer.WriteAttributeString("Timestamp", Timestamp.ToString());
            writer.WriteAttributeString("Duration", Duration.ToString());
            writer.WriteAttributeString("SpikeCount", SpikeCount.ToString());
            writer.WriteAttributeString("Finished", Finished.ToString());

            writer.WriteEndElement();
        }

        public void Read(XmlReader reader)
        {
            // Advances one node before checking the name, so the reader must sit just before the
            // Burst element.
            reader.Read();
            reader.IsStartElement();

            // Read the header for this settings section
            if(name == reader.Name)
            {
                // The version is parsed but not used to branch; a missing attribute makes
                // int.Parse throw.
                int version = int.Parse(reader.GetAttribute("Version"));

                Timestamp = long.Parse(reader.GetAttribute("Timestamp"));
                Duration = long.Parse(reader.GetAttribute("Duration"));
                SpikeCount = int.Parse(reader.GetAttribute("SpikeCount"));
                Finished = bool.Parse(reader.GetAttribute("Finished"));
            }
            else throw new FieldAccessException("Cannot read Burst from results file.");
        }
    }
}
