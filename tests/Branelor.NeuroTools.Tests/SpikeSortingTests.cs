/*
 * Checks the automatic and manual spike sorters on noisy copies of three fixed waveforms. Spikes
 * are built from a seeded Random, so the noise and the shuffle repeat on every run. The automatic
 * test sorts in two rounds with spikes added between them, then checks units, templates,
 * assignment of new spikes and feature coordinates. The manual test assigns unit IDs itself before
 * sorting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Branelor.MathTools.Clustering;
using Branelor.MathTools.FeatureSpace;
using Branelor.NeuroTools.Sorting;
using Xunit;

namespace Branelor.NeuroTools.Tests
{
    public class SpikeSortingTests
    {
        // A sharp negative spike, a broad positive wave and a biphasic spike, 30 samples each.
        private static readonly Func<int, double>[] shapes =
        {
            i => -120 * Math.Exp(-Math.Pow(i - 10, 2) / 4),
            i => 80 * Math.Exp(-Math.Pow(i - 15, 2) / 40),
            i => 90 * Math.Exp(-Math.Pow(i - 8, 2) / 6) - 90 * Math.Exp(-Math.Pow(i - 16, 2) / 6),
        };

        private static Spike Noisy(int shape, Random random)
        {
            // Random.Next(-5, 6) excludes its upper bound, so the noise is an integer from -5 to 5
            // added to each sample before rounding.
            return new Spike { Cutout = Enumerable.Range(0, 30).Select(i => (int)Math.Round(shapes[shape](i) + random.Next(-5, 6))).ToArray() };
        }

        private static List<Spike> Spikes(int shape, int count, Random random)
        {
            return Enumerable.Range(0, count).Select(_ => Noisy(shape, random)).ToList();
        }

        [Fact]
        public void AutomaticSortingFindsOneUnitPerShape()
        {
            var random = new Random(5);
            var byShape = new[] { Spikes(0, 40, random), Spikes(1, 30, random), Spikes(2, 35, random) };
            var sorter = new ChannelSpikeSorter();
            // Random sort keys shuffle the three shapes together, so units arrive mixed.
            var added = byShape.SelectMany(s => s).OrderBy(_ => random.Next()).ToList();
            // The first 50 spikes are sorted first; the other 55 are added one at a time and
            // everything is sorted again.
            sorter.AddSpikes(added.Take(50).ToList());
            sorter.Sort(4);
            foreach (var spike in added.Skip(50))
            {
                sorter.AddSpike(spike);
            }

            sorter.Sort(4);

            Assert.True(sorter.IsActive);
            Assert.Equal(3, sorter.NumberOfUnits);
            // Single throws unless all spikes of a shape share one UnitID.
            var unitOfShape = byShape.Select(spikes => spikes.Select(s => s.UnitID).Distinct().Single()).ToArray();
            Assert.Equal(3, unitOfShape.Distinct().Count());
            for (int shape = 0; shape < 3; shape++)
            {
                Assert.Equal(byShape[shape].Count, sorter.Units[unitOfShape[shape]].Count);
                var template = sorter.GetSpikeTemplateForUnit(unitOfShape[shape]);
                // Each template sample must lie within ±3 of the noiseless shape, since zero-mean
                // noise averages out over 30–40 spikes.
                Assert.All(Enumerable.Range(0, 30), i => Assert.InRange(template[i] - shapes[shape](i), -3, 3));
                Assert.Equal(unitOfShape[shape], sorter.GetUnit(Noisy(shape, random)));
            }

            var coordinates = sorter.GetFeatureCoordinates(2);
            Assert.Equal(sorter.NumberOfSpikes, coordinates.Length);
            Assert.All(coordinates, row => Assert.Equal(2, row.Length));
            // Row 17 belongs to added[17], so rows follow the order of addition, and a lone spike
            // projects to the same coordinates.
            Assert.Equal(coordinates[17], sorter.GetFeatureCoordinates(added[17], 2), new Tolerance());

            sorter.Reset();
            Assert.False(sorter.IsActive);
            Assert.Equal(0, sorter.NumberOfUnits);
        }

        [Fact]
        public void ManualSortingBuildsTemplatesAndAssignsSpikes()
        {
            var random = new Random(9);
            var sorter = new ManualChannelSpikeSorter(new SvdFeatureSpace(), new KMeans(2));
            var first = Spikes(0, 3, random);
            var second = Spikes(2, 4, random);
            sorter.AddSpikeListForUnit(4, first);
            sorter.AddSpikeListForUnit(7, second);
            // Unit 5 has no spikes, so asking for its template later throws.
            sorter.AddSpikeListForUnit(5, new List<Spike>());
            // Before Sort, no unit is assigned, which shows as -1.
            Assert.Equal(-1, sorter.GetUnit(Noisy(0, random)));

            sorter.Sort();

            Assert.All(first, s => Assert.Equal(4, s.UnitID));
            Assert.All(second, s => Assert.Equal(7, s.UnitID));
            // A manual template is the per-sample mean of its unit's cutouts.
            Assert.Equal(Enumerable.Range(0, 30).Select(i => second.Average(s => (double)s.Cutout[i])), sorter.GetSpikeTemplateForUnit(7), new Tolerance());
            // GetUnits answers in the order of its input list.
            Assert.Equal(new List<int> { 7, 4, 4 }, sorter.GetUnits(new List<Spike> { Noisy(2, random), Noisy(0, random), Noisy(0, random) }));
            Assert.Throws<ArgumentOutOfRangeException>(() => sorter.GetSpikeTemplateForUnit(5));
        }

        private class Tolerance : IEqualityComparer<double>
        {
            public bool Equals(double x, double y) => Math.Abs(x - y) < 1e-9;

            /// <summary>
            /// A constant hash puts all values alike, so every comparison falls to Equals and its
            /// 1e-9 tolerance.
            /// </summary>
            public int GetHashCode(double obj) => 0;
        }
    }
}
