using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;

namespace Branelor.MathTools.PeakDetection
{
    /// <summary>
    /// Finds peaks the way scipy.signal.find_peaks(x, height, distance) does: local maxima (a flat
    /// top counts once, at its middle), those below MinPeakHeight dropped, then from the highest
    /// peak down every peak closer than MinPeakDistance samples to a kept one dropped.
    /// </summary>
    public class FindPeaksPython
    {
        public double MinPeakHeight { get; set; }

        /// <summary>
        /// In samples.
        /// </summary>
        public double MinPeakDistance { get; set; }

        public long Tick { get; set; } = 1;

        public IEnumerable<Peak> FindPeaks(Vector<double> data)
        {
            List<int> peaks = LocalMaxima(data).Where(i => data[i] >= MinPeakHeight).ToList();

            var keep = new bool[peaks.Count];
            for (int i = 0; i < keep.Length; i++)
            {
                keep[i] = true;
            }

            // Highest first; the stable sort keeps the earlier of two equal peaks first.
            foreach (int j in Enumerable.Range(0, peaks.Count).OrderByDescending(j => data[peaks[j]]))
            {
                if (!keep[j])
                {
                    continue;
                }
                for (int k = j - 1; k >= 0 && peaks[j] - peaks[k] < MinPeakDistance; k--)
                {
                    keep[k] = false;
                }
                for (int k = j + 1; k < peaks.Count && peaks[k] - peaks[j] < MinPeakDistance; k++)
                {
                    keep[k] = false;
                }
            }

            return peaks.Where((index, j) => keep[j]).Select(index => new Peak { TimeStamp = index * Tick }).ToList();
        }

        private static IEnumerable<int> LocalMaxima(Vector<double> data)
        {
            int i = 1;
            while (i < data.Count - 1)
            {
                if (data[i - 1] < data[i])
                {
                    int ahead = i + 1;
                    while (ahead < data.Count - 1 && data[ahead] == data[i])
                    {
                        ahead++;
                    }
                    if (data[ahead] < data[i])
                    {
                        yield return (i + ahead - 1) / 2;
                        i = ahead;
                        continue;
                    }
                }
                i++;
            }
        }
    }
}
