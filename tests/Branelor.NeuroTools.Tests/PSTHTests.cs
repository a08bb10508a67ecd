/*
 * Covers the PSTH: binning spikes around triggers, the two overlap rules and the default rejection
 * of overlap, checks when bins are created, and an XML round trip. Each test builds its own PSTH
 * through CreateByBinWidth or CreateByBinCount, adds triggers, adds spike times and then reads
 * GetBins. Bins are indexed relative to the trigger, from -PreTrigger to PostTrigger.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace Branelor.NeuroTools.Tests
{
    public class PSTHTests
    {
        [Fact]
        public void BinsSpikesAroundTriggers()
        {
            // Bin width 100 over 200 before and 300 after gives 5 bins, with indices -2..2.
            var psth = PSTH.CreateByBinWidth(100, 200, 300);
            psth.AddTrigger(2000);
            // Triggers are added out of order, and GetTriggers returns them sorted.
            psth.AddTrigger(1000);
            // 500 and 1300 lie outside every window [t - 200, t + 300).
            psth.AddAbsoluteTimeStamps(new long[] { 2050, 500, 850, 1050, 1299, 1300, 1900 });
            // Adds trigger 3000 along with its spikes: 2900 falls in bin -1 and 3100 in bin 1.
            psth.AddAbsoluteTimeStampsForTrace(3000, new long[] { 2900, 3100 });
            // Relative times skip the trigger lookup: -150 lands in bin -2, and 999 is outside
            // [-200, 300).
            psth.AddRelativeTimeStamps(new long[] { -150, 999 });

            var bins = psth.GetBins().ToList();
            Assert.Equal(new long[] { 1000, 2000, 3000 }, psth.GetTriggers());
            Assert.Equal(new[] { -2, -1, 0, 1, 2 }, bins.Select(b => b.BinIndex));
            // Trace: trigger 1000 takes 850 (-2), 1050 (0) and 1299 (2); trigger 2000 takes 1900
            // (-1) and 2050 (0); adding the trace and the relative times gives 2, 2, 2, 1, 1.
            Assert.Equal(new long[] { 2, 2, 2, 1, 1 }, bins.Select(b => b.Count));
            Assert.Equal(new long[] { -200, -100, 0, 100, 200 }, bins.Select(b => b.LowerBound));
            // 2 spikes in bin 0 divided by 3 triggers.
            Assert.Equal(2 / 3.0, bins[2].MeanSpikeCount, 10);
            // Times are in microseconds, so a 100 bin is 100e-6 s.
            Assert.Equal(2 / 3.0 / 100e-6, bins[2].SpikesPerSecond, 6);
        }

        [Fact]
        public void OverlappingTriggersFollowTheOverlapRule()
        {
            var notAllowed = PSTH.CreateByBinWidth(100, 200, 300);
            notAllowed.AddTrigger(1000);
            // Under the default rule, a trigger 200 after another overlaps its 500-wide window and
            // is rejected.
            Assert.Throws<ArgumentException>(() => notAllowed.AddTrigger(1200));

            long[] Counts(PSTH.enOverlapHandling rule)
            {
                var psth = PSTH.CreateByBinWidth(100, 200, 300);
                psth.OverlapHandling = rule;
                psth.AddTrigger(1000);
                psth.AddTrigger(1200);
                psth.AddAbsoluteTimeStamps(new long[] { 1150 });
                return psth.GetBins().Select(b => b.Count).ToArray();
            }

            // 1150 is 150 after the first trigger and 50 before the second.
            Assert.Equal(new long[] { 0, 1, 0, 0, 0 }, Counts(PSTH.enOverlapHandling.ClosestTrigger));
            // ClosestTrigger counts 1150 only at -50 from 1200 (bin -1); AllOverlapping also
            // counts it at +150 from 1000 (bin 1).
            Assert.Equal(new long[] { 0, 1, 0, 1, 0 }, Counts(PSTH.enOverlapHandling.AllOverlapping));
        }

        [Fact]
        public void CreationRejectsWidthsThatDoNotDivideTheRange()
        {
            // The range is 200 + 300 = 500; wait, it is 500 + 500 = 1000, which 3 bins and a width
            // of 300 cannot divide evenly, while 4 bins give 250.
            Assert.Throws<ArgumentException>(() => PSTH.CreateByBinCount(3, 500, 500));
            Assert.Throws<ArgumentException>(() => PSTH.CreateByBinWidth(300, 500, 500));
            Assert.Equal(250, PSTH.CreateByBinCount(4, 500, 500).BinWidth);
        }

        /// <summary>
        /// Writes the PSTH to a string and parses it back through CreateFromXML.
        /// </summary>
        private static PSTH RoundTrip(PSTH psth)
        {
            var text = new StringWriter();
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { Indent = true }))
            {
                // The using block disposes the writer, flushing the XML before the text is read.
                psth.Write(writer);
            }
            return PSTH.CreateFromXML(XmlReader.Create(new StringReader(text.ToString())));
        }

        [Fact]
        public void WrittenPSTHReadsBack()
        {
            // 5 bins over 200 + 300 give a width of 100.
            var psth = PSTH.CreateByBinCount(5, 200, 300);
            psth.OverlapHandling = PSTH.enOverlapHandling.AllOverlapping;
            psth.AddTrigger(1000);
            psth.AddTrigger(1100);
            psth.AddAbsoluteTimeStamps(new long[] { 900, 1050, 1250 });

            var read = RoundTrip(psth);

            Assert.Equal((200L, 300L, 100L), (read.PreTrigger, read.PostTrigger, read.BinWidth));
            Assert.Equal(PSTH.enOverlapHandling.AllOverlapping, read.OverlapHandling);
            Assert.Equal(new long[] { 1000, 1100 }, read.GetTriggers());
            Assert.Equal(psth.GetBins().Select(b => (b.BinIndex, b.LowerBound, b.UpperBound, b.Count, b.TriggerCount)),
                read.GetBins().Select(b => (b.BinIndex, b.LowerBound, b.UpperBound, b.Count, b.TriggerCount)));

            // A PSTH with no triggers still round-trips its 5 empty bins.
            var empty = RoundTrip(PSTH.CreateByBinWidth(100, 200, 300));
            Assert.Empty(empty.GetTriggers());
            Assert.Equal(5, empty.GetBins().Count());
        }
    }
}
