/*
 * Builds a peri-stimulus time histogram: each trigger opens a window from PreTrigger before it to
 * PostTrigger after it, and spike timestamps that fall into a window are turned into offsets from
 * that trigger and passed to a Histogram of equal-width bins. Triggers have to be added before
 * absolute timestamps, because AddTrigger records every window and notes any overlap, and
 * AddAbsoluteTimeStamps picks its matching strategy from that note and OverlapHandling. Write
 * stores the settings, the sorted trigger list and one PSTHBin per bucket. Read restores them in
 * the same element order, re-adding triggers through AddTrigger and rebuilding the histogram
 * bucket by bucket.
 */
using Branelor.MathTools.Statistics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Branelor.NeuroTools
{
    public class PSTH
    {

        // Serialization version, increment on format change
        private const string name = "PSTH";
        private const int writeVersion = 1;

        public long PreTrigger { get; private set; }

        public long PostTrigger { get; private set; }

        public long BinWidth { get; private set; }

        public int TriggerCount => TriggerTimeStamps.Count;

        /// <summary>Timestamps of triggers with the range of spikes taken into account for each trigger.</summary>
        public Dictionary<long, (long RangeStart, long RangeEnd)> TriggerTimeStamps { get; }



        public enum enOverlapHandling { NotAllowed = 0, ClosestTrigger = 1, AllOverlapping = 2 }
        public enOverlapHandling OverlapHandling { get; set; }

        private Histogram histogram;
        private bool hasOverlappingRois;

        /// <summary>
        /// lower is the negated pre-trigger span, so with lower -10, upper 20 and 3 bins the width
        /// is 30 / 3 = 10; the division is integral, so 4 bins would give 7 and lose 2 units.
        /// </summary>
        private PSTH(int nBins, long lower, long upper)
        {
            histogram = new Histogram(nBins, lower, upper);
            TriggerTimeStamps = new Dictionary<long, (long RangeStart, long RangeEnd)>();

            PreTrigger = -lower;
            PostTrigger = upper;
            BinWidth = (upper - lower) / nBins;
            OverlapHandling = enOverlapHandling.NotAllowed;
        }

        public static PSTH CreateByBinCount(int nBins, long preTrigger, long postTrigger)
        {
            var psth = new PSTH(nBins, -preTrigger, postTrigger);

            // Catches the truncation from the constructor: with pre 10, post 20 and 4 bins, -10 +
            // 4 * 7 = 18, which is not 20, so this throws after the histogram has already been
            // built.
            if(-preTrigger + nBins * psth.BinWidth != postTrigger)
            {
                throw new ArgumentException("Bin count has to divide the pre+post range evenly!");
            }

            return psth;
        }

        public static PSTH CreateByBinWidth(long binWidth, long preTrigger, long postTrigger)
        {
            // Each side must be a whole number of bins, so with width 5, pre 10 and post 20 the
            // histogram gets (20 + 10) / 5 = 6 bins.
            if(preTrigger % binWidth != 0 || postTrigger % binWidth != 0)
            {
                throw new ArgumentException("Bin Width has to divide pre and post trigger evenly!");
            }

            return new PSTH((int)((postTrigger + preTrigger) / binWidth), -preTrigger, postTrigger);
        }

        public static PSTH CreateFromXML(XmlReader reader)
        {
            // The single bin over [0, 1) only holds a place; Read overwrites the span, width,
            // triggers and histogram from the stored elements.
            var psth = new PSTH(1, 0, 1);
            psth.Read(reader);
            return psth;
        }

        internal PSTHBin GetBin(int index)
        {
            return PSTHBin.CreateFromBucket(histogram[index], GetBinIndex(index), TriggerCount);
        }

        public IEnumerable<PSTHBin> GetBins()
        {
            return Enumerable.Range(0, histogram.BucketCount).Select(index => PSTHBin.CreateFromBucket(histogram[index], GetBinIndex(index), TriggerCount));
        }

        /// <summary>
        /// Shifts the bucket index so that the first bin at or after the trigger is 0: with pre 10
        /// and width 5, buckets 0 and 1 become -2 and -1, and bucket 2 becomes 0.
        /// </summary>
        private int GetBinIndex(int bin)
        {
            return bin - (int)(PreTrigger / BinWidth);
        }

        /// <summary>
        /// Two windows overlap when their triggers are closer than the full window length Pre +
        /// Post in either direction. With pre 10 and post 20, triggers at 100 and 125 are 25 apart,
        /// which is less than 30, so they overlap. Under NotAllowed the throw comes before the
        /// trigger is stored. A repeated trigger also counts as an overlap, and Dictionary.Add
        /// rejects a duplicate key.
        /// </summary>
        public void AddTrigger(long timeStamp)
        {
            if(TriggerTimeStamps.Count > 0)
            {
                foreach(var distance in TriggerTimeStamps.Select(t => timeStamp - t.Key))
                {
                    if((distance < 0 && distance > -PostTrigger - PreTrigger)
                        || (distance >= 0 && distance < PostTrigger + PreTrigger))
                    {
                        if(OverlapHandling == enOverlapHandling.NotAllowed)
                        {
                            throw new ArgumentException("Overlapping triggers are not allowed in the PSTH!");
                        }

                        hasOverlappingRois = true;
                    }
                }
            }

            TriggerTimeStamps.Add(timeStamp, (timeStamp - PreTrigger, timeStamp + PostTrigger));
        }

        /// <summary>
        /// Every timestamp is measured against this one trigger only; other windows are ignored,
        /// and AddRelativeTimeStamps keeps only offsets inside [-Pre, Post).
        /// </summary>
        public void AddAbsoluteTimeStampsForTrace(long trigger, IEnumerable<long> timeStamps)
        {
            if(!TriggerTimeStamps.ContainsKey(trigger))
            {
                AddTrigger(trigger);
            }

            AddRelativeTimeStamps(timeStamps.Select(x => x - trigger));
        }

        /// <summary>
        /// The overlap flag is only ever set when OverlapHandling is not NotAllowed, so the sorted
        /// sweep serves every set of triggers whose windows are disjoint.
        /// </summary>
        public void AddAbsoluteTimeStamps(IEnumerable<long> timeStamps)
        {
            if(hasOverlappingRois)
            {
                switch(OverlapHandling)
                {
                    case enOverlapHandling.NotAllowed:
                        AddAbsoluteTimeStampsWithoutOverlappingRois(timeStamps);
                        break;

                    case enOverlapHandling.ClosestTrigger:
                        AddAbsoluteTimeStampsToClosestOverlappingRoi(timeStamps);
                        break;

                    case enOverlapHandling.AllOverlapping:
                        AddAbsoluteTimeStampsToAllOverlappingRois(timeStamps);
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            else
            {
                AddAbsoluteTimeStampsWithoutOverlappingRois(timeStamps);
            }
        }

        /// <summary>
        /// Needs at least one trigger, because it reads trigSorted[0]. It relies on the windows
        /// being disjoint, so sorting by trigger also sorts them by start. The index i only moves
        /// forward, which means a spike that lies between windows is dropped and is never checked
        /// against earlier windows.
        /// </summary>
        private void AddAbsoluteTimeStampsWithoutOverlappingRois(IEnumerable<long> timeStamps)
        {
            // List is needed because indexed accessed is used for iteration over the triggers.
            var trigSorted = TriggerTimeStamps.OrderBy(x => x.Key).Select(x => (x.Key, x.Value.RangeStart, x.Value.RangeEnd)).ToList();

            // Keep track of the current ROI with this index, so that spikes are potentially only compared consecutively. This saves loop iterations for large PSTHs.
            var i = 0;

            // Example with triggers 100 and 200, pre 10 and post 20: 95 goes into [90, 120) as -5;
            // 150 fails both windows (190 > 150 stops the search) and is dropped; 195 moves i to 1
            // and is counted as -5.
            foreach(var t in timeStamps.OrderBy(x => x))
            {
                // The timestamps are sorted in ascending order, so we can skip timestamps that are before the start of the first ROI
                if(i == 0 && trigSorted[i].RangeStart > t)
                {
                    continue;
                }

                if(trigSorted[i].RangeStart <= t && t < trigSorted[i].RangeEnd)
                {
                    // Intersection!
                    histogram.AddData(t - trigSorted[i].Key);
                }
                else
                {
                    // PSTH roi does not contain this spike, try next one
                    for(var j = i + 1; j < trigSorted.Count; ++j)
                    {
                        // Is the PSTH too far ahead for this spike?
                        if(trigSorted[j].RangeStart > t)
                        {
                            // No intersection, we don't need to check further ROIS
                            break;
                        }

                        if(trigSorted[j].RangeStart <= t && t < trigSorted[j].RangeEnd)
                        {
                            // Intersection!
                            i = j;
                            histogram.AddData(t - trigSorted[j].Key);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each timestamp is checked against every trigger. With triggers 100 and 125, a spike at
        /// 115 lies in both windows, is 15 and 10 away from them, and is counted once as -10
        /// relative to 125.
        /// </summary>
        private void AddAbsoluteTimeStampsToClosestOverlappingRoi(IEnumerable<long> timeStamps)
        {
            foreach(var ts in timeStamps)
            {
                var triggers =
                    TriggerTimeStamps.Where(x => x.Value.RangeStart <= ts && x.Value.RangeEnd > ts)
                        .OrderBy(x => Math.Abs(x.Key - ts))
                        .ToList();

                if(triggers.Count > 0)
                {
                    histogram.AddData(ts - triggers[0].Key);
                }
            }
        }

        /// <summary>
        /// A spike inside k overlapping windows is counted k times, once as an offset from each
        /// trigger.
        /// </summary>
        private void AddAbsoluteTimeStampsToAllOverlappingRois(IEnumerable<long> timeStamps)
        {
            foreach(var ts in timeStamps)
            {
                foreach(var pair in TriggerTimeStamps.Where(x => x.Value.RangeStart <= ts && x.Value.RangeEnd > ts))
                {
                    histogram.AddData(ts - pair.Key);
                }
            }
        }

        /// <summary>
        /// Offsets are taken as already relative. The range is half-open, so -PreTrigger is kept
        /// and PostTrigger is dropped, which matches the windows used in AddTrigger.
        /// </summary>
        public void AddRelativeTimeStamps(IEnumerable<long> timeStamps)
        {
            if(TriggerCount == 0)
            {
                throw new ArgumentException("PSTH is empty");
            }

            histogram.AddData(timeStamps.Where(ts => ts >= -PreTrigger && ts < PostTrigger));
        }

        public List<long> GetTriggers()
        {
            return TriggerTimeStamps.Keys.OrderBy(x => x).ToList();
        }

        /// <summary>
        /// TriggerCount is written for information only; Read does not use it and rebuilds the
        /// count from the TriggerTimeStamps attribute.
        /// </summary>
        public void Write(XmlWriter writer)
        {
            writer.WriteStartElement(PSTH.name);
            writer.WriteAttributeString("Version", writeVersion.ToString());

            writer.WriteElementString("PreTrigger", PreTrigger.ToString());
            writer.WriteElementString("PostTrigger", PostTrigger.ToString());
            writer.WriteElementString("BinWidth", BinWidth.ToString());
            writer.WriteElementString("TriggerCount", TriggerCount.ToString());
            writer.WriteElementString("OverlapHandling", OverlapHandling.ToString());

            writer.WriteStartElement("TriggerTimeStamps");
            writer.WriteAttributeString("Count", TriggerTimeStamps.Count.ToString());
            // Triggers are joined into one comma-separated attribute, and Count lets Read check
            // that none were lost.
            writer.WriteAttributeString("TimeStamps", string.Join(",", TriggerTimeStamps.Keys.OrderBy(x => x)));
            writer.WriteEndElement();

            writer.WriteStartElement("Bins");
            writer.WriteAttributeString("Count", histogram.BucketCount.ToString());
            for(var index = 0; index < histogram.BucketCount; ++index)
            {
                GetBin(index).Write(writer);
            }

            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        /// <summary>
        /// Expects the next node to be the PSTH start element. It reads child elements until the
        /// matching end element, so the element order from Write matters.
        /// </summary>
        public void Read(XmlReader reader)
        {
            reader.Read();
            reader.IsStartElement();

            // Read the header for this settings section
            if(PSTH.name == reader.Name)
            {
                int version = int.Parse(reader.GetAttribute("Version"));
            }
            else throw new FieldAccessException("Cannot read PSTH from file.");

            // Clearing the flag and the triggers lets Read replace an existing state instead of
            // merging into it.
            hasOverlappingRois = false;
            TriggerTimeStamps.Clear();

            while(reader.Read())
            {
                if(reader.NodeType == XmlNodeType.EndElement && reader.Name == name)
                {
                    break;
                }
                else if(reader.NodeType == XmlNodeType.Element)
                {
                    if("PreTrigger" == reader.Name)
                    {
                        PreTrigger = long.Parse(reader.ReadString());
                    }
                    else if("PostTrigger" == reader.Name)
                    {
                        PostTrigger = long.Parse(reader.ReadString());
                    }
                    else if("BinWidth" == reader.Name)
                    {
                        BinWidth = long.Parse(reader.ReadString());
                    }
                    else if("OverlapHandling" == reader.Name)
                    {
                        // Enum.Parse takes the member name, which matches the ToString output that
                        // Write stores.
                        OverlapHandling = (enOverlapHandling)Enum.Parse(typeof(enOverlapHandling), reader.ReadString());
                    }
                    else if("TriggerTimeStamps" == reader.Name)
                    {
                        var timeCount = int.Parse(reader.GetAttribute("Count"));
                        var timeStamps = reader.GetAttribute("TimeStamps").Split(',', StringSplitOptions.RemoveEmptyEntries);
                        if(timeCount != timeStamps.Length) throw new FieldAccessException("Error reading TriggerTimeStamps");
                        foreach(var ts in timeStamps)
                        {
                            var timeStamp = long.Parse(ts);
                            // AddTrigger uses the PreTrigger, PostTrigger and OverlapHandling
                            // values read earlier, so stored triggers that overlap under
                            // NotAllowed make Read throw here.
                            AddTrigger(timeStamp);
                        }
                    }
                    else if("Bins" == reader.Name)
                    {
                        var binCount = int.Parse(reader.GetAttribute("Count"));
                        // Bin bounds come from PreTrigger and BinWidth, which Write stores ahead
                        // of Bins, so bucket i covers [-Pre + i * Width, -Pre + (i + 1) * Width).
                        histogram = new Histogram();
                        for(var i = 0; i < binCount; ++i)
                        {
                            // Moves the reader onto the next node before PSTHBin reads it.
                            reader.Read();
                            var bin = new PSTHBin(-PreTrigger + i * BinWidth, -PreTrigger + (i + 1) * BinWidth, 0);
                            bin.Read(reader);
                            histogram.AddBucket(bin);
                        }
                    }
                }
            }
        }
    }
}
