/*
 * Detects spikes on one channel of integer samples and cuts them out. AddRawData first accumulates
 * a running mean and deviation for MeasureTime after the first chunk, repeated BaselineRepetitions
 * times while keeping the window with the lowest deviation. It then derives rising and falling
 * thresholds from that baseline. Every chunk is written into a ring buffer whose new-data handler
 * finds threshold crossings or slope shapes in the current chunk and queues their timestamps. A
 * window is cut around each timestamp once enough later samples exist, and results go out through
 * three events. Timing settings are divided by Tick into samples and amplitudes by
 * ConversionFactor into raw units, all under settingsLock.
 */
using Branelor.DataStream;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Branelor.NeuroTools
{
    public class SpikeDetectorAlgorithm
    {
        /// <summary>
        /// All three events are raised after settingsLock is released.
        /// </summary>
        public event EventHandler<SpikeTimeStampsEventArgs> EvtSpikeTimeStamps;
        public event EventHandler<SpikeEventArgs> EvtSpikes;
        public event EventHandler<SpikeThresholdsEventArgs> EvtThresholdsEstimated;

        public int ID { get; set; }
        /// <summary>
        /// The setters take this lock, and OnBufferEvtNewData holds it while detecting and cutting,
        /// so a setter waits until the chunk being processed is finished.
        /// </summary>
        object settingsLock = new object();

        private long tick;
        /// <summary>
        /// Resets the ring buffer to its current size with the new tick and re-derives every sample
        /// count by truncating division. For example, PreTrigger 1000 with Tick 40 gives 25
        /// samples, and with Tick 300 gives 3. A non-positive Tick leaves the old counts in place.
        /// </summary>
        public long Tick
        {
            get { return tick; }
            set
            {
                lock (settingsLock)
                {
                    tick = value;

                    buffer.Reset(buffer.Size, tick);

                    if (tick > 0)
                    {
                        minSlopeRiseSamples = (int)(MinSlopeRiseTime / Tick);
                        maxSlopeRiseSamples = (int)(MaxSlopeRiseTime / Tick);
                        preTriggerInSamples = (int)(PreTrigger / Tick);
                        postTriggerInSamples = (int)(PostTrigger / Tick);
                    }
                }
            }
        }

        private long conversionFactor;
        /// <summary>
        /// Thresholds become raw sample units by truncating division, e.g. 5000 / 3 gives 1666; a
        /// non-positive factor leaves them unchanged.
        /// </summary>
        public long ConversionFactor
        {
            get { return conversionFactor; }
            set
            {
                lock (settingsLock)
                {
                    conversionFactor = value;

                    if (conversionFactor > 0)
                    {
                        thresholdUpwards = (int)(risingThresholdValue / ConversionFactor);
                        thresholdDownwards = (int)(fallingThresholdValue / ConversionFactor);
                    }
                }
            }
        }

        private bool risingThreshold;
        public bool RisingThreshold
        {
            get { return risingThreshold; }
            set
            {
                lock (settingsLock) { risingThreshold = value; }
            }
        }

        private bool fallingThreshold;
        public bool FallingThreshold
        {
            get { return fallingThreshold; }
            set
            {
                lock (settingsLock) { fallingThreshold = value; }
            }
        }

        private decimal risingStdDevFactor = 5;
        public decimal RisingStdDevFactor
        {
            get { return risingStdDevFactor; }
            set
            {
                lock (settingsLock) { risingStdDevFactor = value; }
            }
        }

        /// <summary>
        /// With the defaults 5 and -5, estimated thresholds lie five baseline deviations above and
        /// below the baseline mean.
        /// </summary>
        private decimal fallingStdDevFactor = -5;
        public decimal FallingStdDevFactor
        {
            get { return fallingStdDevFactor; }
            set
            {
                lock (settingsLock) { fallingStdDevFactor = value; }
            }
        }

        /// <summary>
        /// DetectSpikes turns this into nextDetectionTimeStamp and into a dead window in samples
        /// during which no further spike is reported.
        /// </summary>
        private long deadTime;
        public long DeadTime {
            get { return deadTime; }
            set
            {
                lock (settingsLock) { deadTime = value; }
            }
        }

        /// <summary>
        /// For non-negative chunk timestamps, -1 makes the start offset in DetectSpikes negative,
        /// so detection begins at sample 0 until a spike has been found.
        /// </summary>
        long nextDetectionTimeStamp = -1;

        long risingThresholdValue;
        /// <summary>
        /// SetThresholds writes through this setter as well, which keeps thresholdUpwards in step
        /// with the stored value.
        /// </summary>
        public long RisingThresholdValue
        {
            get { return risingThresholdValue; }
            set
            {
                lock (settingsLock)
                {
                    risingThresholdValue = value;
                    if (ConversionFactor > 0)
                    {
                        thresholdUpwards = (int)(risingThresholdValue / ConversionFactor);
                    }
                }                
            }
        }

        long fallingThresholdValue;
        public long FallingThresholdValue
        {
            get { return fallingThresholdValue; }
            set
            {
                lock (settingsLock)
                {
                    fallingThresholdValue = value;
                    if (ConversionFactor > 0)
                    {
                        thresholdDownwards = (int)(fallingThresholdValue / ConversionFactor);
                    }
                }                
            }
        }

        long preTrigger;
        public long PreTrigger
        {
            get { return preTrigger; }
            set
            {
                lock (settingsLock)
                {
                    preTrigger = value;
                    if (Tick > 0)
                    {
                        preTriggerInSamples = (int)(PreTrigger / Tick);
                    }
                }
            }
        }

        long postTrigger;
        public long PostTrigger {
            get { return postTrigger; }
            set {
                lock (settingsLock) { postTrigger = value;
                    if (Tick > 0)
                    {
                        postTriggerInSamples = (int)(PostTrigger / Tick);
                    }
                }
            }
        }

        long minSlopeRiseTime;
        public long MinSlopeRiseTime
        {
            get { return minSlopeRiseTime; }
            set
            {
                lock (settingsLock)
                {
                    minSlopeRiseTime = value;
                    if (Tick > 0)
                    {
                        minSlopeRiseSamples = (int)(MinSlopeRiseTime / Tick);
                    }
                }                
            }
        }

        long maxSlopeRiseTime;
        public long MaxSlopeRiseTime
        {
            get { return maxSlopeRiseTime; }
            set
            {
                lock (settingsLock)
                {
                    maxSlopeRiseTime = value;
                    if (Tick > 0)
                    {
                        maxSlopeRiseSamples = (int)(MaxSlopeRiseTime / Tick);
                    }
                }                
            }
        }

        enSlopeDetectionType slopeDetection;
        public enSlopeDetectionType SlopeDetection
        {
            get { return slopeDetection; }
            set
            {
                lock (settingsLock) { slopeDetection = value; }
            }
        }

        enDetectionType detectionType;
        public enDetectionType DetectionType
        {
            get { return detectionType; }
            set
            {
                lock (settingsLock) { detectionType = value; }                
            }
        }

        long minSlopeAmplitude;
        public long MinSlopeAmplitude {
            get { return minSlopeAmplitude; }
            set
            {
                lock (settingsLock) { minSlopeAmplitude = value; }
            }
        }

        decimal minSlopeStdDev;
        public decimal MinSlopeStdDev {
            get { return minSlopeStdDev; }
            set
            {
                lock (settingsLock) { minSlopeStdDev = value; }
            }
        }

        long measureTime;
        public long MeasureTime {
            get { return measureTime; }
            set
            {
                lock (settingsLock) { measureTime = value; }                
            }
        }

        int baselineRepetitions;
        /// <summary>
        /// Values below 1 are stored as 1, so at least one baseline window is measured.
        /// </summary>
        public int BaselineRepetitions
        {
            get { return baselineRepetitions; }
            set
            {
                lock (settingsLock) { baselineRepetitions = value >= 1 ? value : 1; }
            }
        }

        /// <summary>
        /// Running statistics of the current measurement window only; each new window resets it.
        /// </summary>
        Statistic channelDataStatistic = new Statistic();

        bool firstPacket = true;
        long firstTimeStamp = -1;
        bool estimateThresholds = true;

        RingBuffer<int> buffer;
        double channelDataBaselineMean;
        /// <summary>
        /// Starting at double.MaxValue lets the first window with a defined deviation become the
        /// baseline. A window with fewer than two samples has NaN deviation and never replaces it,
        /// since comparisons with NaN are false.
        /// </summary>
        double channelDataBaselineStdDev = double.MaxValue;
        long currentFrom = -1;
        /// <summary>
        /// Detection timestamps still waiting for their post-trigger samples; they carry over from
        /// chunk to chunk until cut.
        /// </summary>
        List<long> unprocessedTimeStamps = new List<long>();
        /// <summary>
        /// Raw-unit thresholds compared directly against samples, derived from the *ThresholdValue
        /// properties.
        /// </summary>
        int thresholdUpwards;
        int thresholdDownwards;
        int minSlopeRiseSamples;
        int maxSlopeRiseSamples;
        int preTriggerInSamples;
        int postTriggerInSamples;
        /// <summary>
        /// Windows still to measure; set from BaselineRepetitions at the first chunk and counted
        /// down as each window ends.
        /// </summary>
        int repetitionsForThresholdEstimation = 1;


        public SpikeDetectorAlgorithm(int chID)
        {
            this.ID = chID;

            buffer = new RingBuffer<int>(10, 1);
            // Chunks written in AddRawData reach detection only through this handler.
            buffer.EvtNewData += OnBufferEvtNewData;
        }

        /// <summary>
        /// Clears the buffer, queue, window statistics and dead time, restarts first-chunk capture
        /// and threshold estimation, and returns the baseline to mean 0 and deviation MaxValue.
        /// Threshold values already set are kept.
        /// </summary>
        public void Reset()
        {
            lock (settingsLock)
            {
                buffer.Reset();
                nextDetectionTimeStamp = -1;
                channelDataStatistic.Reset();
                unprocessedTimeStamps.Clear();
                firstPacket = true;
                firstTimeStamp = -1;
                estimateThresholds = true;
                channelDataBaselineMean = 0;
                channelDataBaselineStdDev = double.MaxValue;
            }
        }

        /// <summary>
        /// Only makes the next chunk open a new measurement window and count as the first packet;
        /// statistics and baseline stay.
        /// </summary>
        public void ResetFirstPacket() {
            lock (settingsLock) {
                firstPacket = true;
                firstTimeStamp = -1;
            }
        }

        /// <summary>
        /// Unlike Reset, this keeps firstPacket, firstTimeStamp, estimateThresholds and the
        /// baseline mean. It sets the remaining window count to 1 and the baseline deviation to
        /// MaxValue.
        /// </summary>
        public void ResetBuffer()
        {
            lock (settingsLock)
            {
                buffer.Reset();
                nextDetectionTimeStamp = -1;
                unprocessedTimeStamps.Clear();
                channelDataStatistic.Reset();
                repetitionsForThresholdEstimation = 1;
                channelDataBaselineStdDev = double.MaxValue;
            }
        }

        /// <summary>
        /// New timestamps join the queue before ExtractCutouts, so a spike whose window already
        /// fits in this chunk is cut in the same call, and older queued ones are retried.
        /// </summary>
        private void OnBufferEvtNewData(object sender, RingBuffer<int>.NewDataEventArgs e)
        {
            List<long> timestamps;
            List<Spike> spikes;

            lock (settingsLock)
            {
                timestamps = DetectSpikes();
                unprocessedTimeStamps.AddRange(timestamps);
                spikes = ExtractCutouts();
            }

            if (EvtSpikeTimeStamps != null)
            {
                // From is the start of the most recent chunk given to AddRawData; To is one tick
                // past the event's end.
                EvtSpikeTimeStamps(this, new SpikeTimeStampsEventArgs(ID, timestamps, currentFrom, e.To + Tick));
            }
            if (EvtSpikes != null)
            {
                EvtSpikes(this, new SpikeEventArgs(ID, spikes));
            }

            // Cleared only after the first detection pass, so DetectSlope still treats the first
            // chunk as first.
            if (firstPacket)
            {
                firstPacket = false;
            }
        }

        /// <summary>
        /// While a chunk's start lies inside the window, its samples go into the statistics. The
        /// first chunk past the window either opens another window or, on the last one, sets
        /// thresholds once. The chunk is then written to the buffer in every case.
        /// </summary>
        public void AddRawData(DataChunk<int> dataChunk)
        {
            long timeStamp = dataChunk.TimeStamp;
            IList<int> data = dataChunk.Data;
            currentFrom = timeStamp;

            // Only the first chunk after a reset fixes the window start and loads the repetition
            // count.
            if (firstPacket && firstTimeStamp == -1)
            {
                firstTimeStamp = timeStamp;
                repetitionsForThresholdEstimation = BaselineRepetitions;
            }

            // A chunk is judged by its start timestamp alone, so one that straddles the window end
            // is counted whole.
            if (IsCollectingStatistics(timeStamp))
            {
                foreach (int value in data)
                {
                    channelDataStatistic.Add(value);
                }
            }
            else
            {
                // Example with BaselineRepetitions 3: the count falls from 3 to 2 and from 2 to 1
                // as two more windows open. The third window's end triggers the threshold step,
                // and the lowest-deviation window of the three is the baseline.
                if (repetitionsForThresholdEstimation > 1)
                {
                    UpdateStatistics();

                    repetitionsForThresholdEstimation--;

                    // The chunk that ends a window opens the next one, so its samples are the
                    // first of the new window.
                    firstTimeStamp = this.currentFrom;
                    channelDataStatistic.Reset();
                    foreach (int value in data)
                    {
                        channelDataStatistic.Add(value);
                    }
                }
                else if (estimateThresholds)
                {
                    // Runs once per estimation; estimateThresholds stays false until Reset,
                    // StartEstimatingThresholds or SetThresholdEstimationEnabled sets it again.
                    UpdateStatistics();

                    SetThresholds(true, true);

                    estimateThresholds = false;
                }
                
            }

            // Writing is what brings the chunk to detection, through the buffer's new-data event.
            buffer.Write(dataChunk);
        }

        bool IsCollectingStatistics(long timeStamp)
        {
            // The window covers firstTimeStamp up to, but not including, firstTimeStamp +
            // MeasureTime.
            return timeStamp < firstTimeStamp + MeasureTime;
        }

        public void StartEstimatingThresholds()
        {
            DataChunk<int> currentChunk = this.buffer.GetCurrentChunk();

            if (currentChunk != null)
            {
                // The next window starts just after the current chunk's last sample, e.g. a chunk
                // at 2000 with 100 samples at tick 50 gives 7000. Without a chunk, the next chunk
                // written becomes the start.
                this.firstTimeStamp = currentChunk.TimeStamp + currentChunk.Data.Length * this.Tick;
            }
            else
            {
                this.firstTimeStamp = -1;
                this.firstPacket = true;
            }

            channelDataStatistic.Reset();

            this.channelDataBaselineStdDev = double.MaxValue;

            estimateThresholds = true;
            repetitionsForThresholdEstimation = BaselineRepetitions;
        }

        private void UpdateStatistics()
        {
            // A window replaces the baseline only when its deviation is lower, so across
            // repetitions the quietest window wins.
            if (channelDataStatistic.StdDev < channelDataBaselineStdDev)
            {
                this.channelDataBaselineMean = channelDataStatistic.Mean;
                this.channelDataBaselineStdDev = channelDataStatistic.StdDev;
            }
        }

        private void SetThresholds(bool calculateRisingThresholds, bool calculateFallingThresholds)
        {
            lock (settingsLock)
            {
                if (calculateRisingThresholds && this.RisingThreshold)
                {
                    // The cast truncates to whole raw units before scaling by ConversionFactor,
                    // and the setter divides back. For example, mean 10, deviation 4.3 and factor
                    // 5 give 31.5, stored as 31 × ConversionFactor, and thresholdUpwards becomes
                    // 31.
                    this.RisingThresholdValue = (long)(channelDataBaselineMean + (double)this.RisingStdDevFactor * channelDataBaselineStdDev) * ConversionFactor;
                }

                if (calculateFallingThresholds && this.FallingThreshold)
                {
                    this.FallingThresholdValue = (long)(channelDataBaselineMean + (double)this.FallingStdDevFactor * channelDataBaselineStdDev) * ConversionFactor;
                }
            }

            // Both current values are reported, including a direction that wasn't recomputed.
            if (EvtThresholdsEstimated != null)
            {
                EvtThresholdsEstimated(this, new SpikeThresholdsEventArgs(ID, RisingThresholdValue, FallingThresholdValue));
            }
        }

        /// <summary>
        /// Returns absolute timestamps of detections in the current chunk; dead time carries across
        /// chunks through nextDetectionTimeStamp.
        /// </summary>
        List<long> DetectSpikes()
        {
            int slopeAmplitudeThreshold = 0;
            List<long> spikeTimes = new List<long>();
            DataChunk<int> currentChunk = buffer.GetCurrentChunk();

            if (currentChunk != null)
            {
                // The whole chunk is skipped when the last spike's dead time reaches past its end,
                // TimeStamp + Length × Tick.
                if (nextDetectionTimeStamp < currentChunk.TimeStamp + currentChunk.Data.Length * Tick)
                {
                    // This divides by Tick, so Tick must be positive before any chunk is detected.
                    int deadWindow = (int)(DeadTime / Tick);
                    long startTime = nextDetectionTimeStamp - currentChunk.TimeStamp;
                    // Example: chunk at 10000, Tick 50 and dead time ending at 10230 give offset
                    // 230, so detection starts at sample 4.
                    int firstPosition = startTime <= 0 ? 0 : (int)(startTime / Tick);

                    if (detectionType == enDetectionType.Threshold)
                    {
                        if (!RisingThreshold && !FallingThreshold)
                        {
                            return spikeTimes;
                        }
                    }
                    else if (detectionType == enDetectionType.Slope)
                    {
                        if (SlopeDetection == enSlopeDetectionType.SlopeAmplitude)
                        {
                            // With ConversionFactor 0 the amplitude threshold stays 0.
                            if (ConversionFactor > 0)
                            {
                                slopeAmplitudeThreshold = (int)(MinSlopeAmplitude / ConversionFactor);
                            }                           
                        }
                        else if (SlopeDetection == enSlopeDetectionType.SlopeStdDev)
                        {
                            // In standard-deviation mode, the minimum slope height comes from the
                            // baseline's deviation rather than from a fixed amplitude.
                            slopeAmplitudeThreshold = (int)Math.Round((double)MinSlopeStdDev * channelDataBaselineStdDev);
                        }
                    }

                    List<int> positions;

                    if (detectionType == enDetectionType.Threshold)
                    {
                        DataChunk<int> previousChunk = buffer.GetPreviousChunk();
                        int? lastMeasuredValue = null;

                        // The previous chunk's last sample lets a crossing exactly at the chunk
                        // boundary be found at position 0.
                        if (previousChunk != null)
                        {
                            lastMeasuredValue = previousChunk.Data[previousChunk.Data.Length - 1];
                        }

                        positions = DetectThresholdExceedance(currentChunk.Data, deadWindow, firstPosition, lastMeasuredValue);
                    }
                    else if (detectionType == enDetectionType.Slope)
                    {
                        positions = DetectSlope(slopeAmplitudeThreshold, deadWindow, firstPosition);
                    }
                    else
                    {
                        positions = new List<int>();
                    }

                    foreach (var pos in positions)
                    {
                        long detectionTimeStamp = currentChunk.TimeStamp + pos * Tick;

                        spikeTimes.Add(detectionTimeStamp);

                        // Each detection pushes the dead time forward, so after the loop it ends
                        // DeadTime after the chunk's last spike.
                        nextDetectionTimeStamp = detectionTimeStamp + DeadTime;
                    }
                }
            }

            return spikeTimes;
        }

        List<int> DetectThresholdExceedance(int[] data, int deadWindow, int firstPosition, int? lastMeasuredValue)
        {
            List<int> positions = new List<int>();

            // A zero dead window becomes 1, so the sample right after a hit is always skipped.
            if (deadWindow == 0)
            {
                deadWindow = deadWindow + 1;
            }

            // Every check compares a sample with the one before it, so position 0 needs the
            // previous chunk; without one, scanning starts at 1.
            if (firstPosition == 0)
            {
                if (lastMeasuredValue != null)
                {
                    if (CrossingThreshold((int)lastMeasuredValue, data[0]))
                    {
                        positions.Add(0);
                        // After a boundary hit, scanning resumes at deadWindow itself, one sample
                        // sooner than after a hit inside the loop.
                        firstPosition = deadWindow;
                    }
                    else
                    {
                        firstPosition = 1;
                    }
                }
                else
                {
                    firstPosition = 1;
                }
            }

            for (int i = firstPosition; i < data.Length; i++)
            {
                if (CrossingThreshold(data[i - 1], data[i]))
                {
                    positions.Add(i);
                    // With the loop's own increment, the next sample checked is i + deadWindow +
                    // 1; a hit at 5 with deadWindow 3 resumes at 9.
                    i = i + deadWindow;
                }
            }

            return positions;
        }

        /// <summary>
        /// Same scan-and-skip pattern as threshold mode, but each sample is tested with
        /// CrossingSlope against earlier samples.
        /// </summary>
        List<int> DetectSlope(int slopeAmplitudeThreshold, int deadWindow, int firstPosition)
        {
            List<int> positions = new List<int>();

            if (deadWindow == 0)
            {
                deadWindow = deadWindow + 1;
            }

            // On the first chunk there is no previous chunk to look back into, so scanning starts
            // where the longest look-back stays inside this chunk.
            if (firstPosition == 0 && firstPacket)
            {
                firstPosition = maxSlopeRiseSamples;
            }

            for (int i = firstPosition; i < buffer.GetCurrentChunk().Data.Length; i++)
            {
                if (CrossingSlope(i, slopeAmplitudeThreshold))
                {
                    positions.Add(i);
                    i = i + deadWindow;
                }
            }

            return positions;
        }

        /// <summary>
        /// Reports a slope at i when the signal rose by more than the threshold from
        /// maxSlopeRiseSamples back to (maxSlopeRiseSamples − minSlopeRiseSamples) back, and sample
        /// i is below the earlier sample plus the threshold. Example: with max 10, min 4 and
        /// threshold 20, values 0, 30 and 15 give 15 &lt; 20 and 30 − 0 &gt; 20.
        /// </summary>
        bool CrossingSlope(int i, int slopeAmplitudeThreshold)
        {
            // Otherwise the two look-back points coincide or swap, and no rise can be measured.
            if (maxSlopeRiseSamples <= minSlopeRiseSamples)
            {
                return false;
            }

            int minSlope;
			DataChunk<int> currentChunk = this.buffer?.GetCurrentChunk();

			if (currentChunk == null)
			{
				return false;
			}

			DataChunk<int> previousChunk = this.buffer?.GetPreviousChunk();

			if (i - maxSlopeRiseSamples >= 0)
            {
                minSlope = currentChunk.Data[i - maxSlopeRiseSamples];
            }
            else
            {
                if (previousChunk == null)
                {
                    return false;
                }

                // A negative offset reads from the previous chunk's tail; i 3 with look-back 10
                // into a 100-sample chunk reads index 93.
                minSlope = previousChunk.Data[i - maxSlopeRiseSamples + previousChunk.Data.Length];
            }

            int maxSlope;

            if (i - (maxSlopeRiseSamples - minSlopeRiseSamples) >= 0)
            {
                maxSlope = currentChunk.Data[i - (maxSlopeRiseSamples - minSlopeRiseSamples)];
            }
            else
            {
                if (previousChunk == null)
                {
                    return false;
                }

                maxSlope = previousChunk.Data[i - (maxSlopeRiseSamples - minSlopeRiseSamples) + previousChunk.Data.Length];
            }

            if (currentChunk.Data[i] < (minSlope + slopeAmplitudeThreshold) && (maxSlope - minSlope) > slopeAmplitudeThreshold)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Rising needs the old sample at or below and the new one strictly above thresholdUpwards,
        /// and falling mirrors this. With threshold 31, 30 to 32 counts, but 32 to 40 doesn't.
        /// </summary>
        bool CrossingThreshold(int oldValue, int currentValue)
        {
            if (this.RisingThreshold)
            {
                if (oldValue <= thresholdUpwards && thresholdUpwards < currentValue)
                {
                    return true;
                }
            }

            if (this.FallingThreshold)
            {
                if (oldValue >= thresholdDownwards && thresholdDownwards > currentValue)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Each queued timestamp is cut once its window, PreTrigger before to one tick past
        /// PostTrigger after, ends before the current chunk's end and starts after time 0.
        /// Timestamps that don't fit yet stay queued.
        /// </summary>
        List<Spike> ExtractCutouts()
        {
            List<Spike> spikeCutouts = new List<Spike>();

            DataChunk<int> currentChunk = this.buffer.GetCurrentChunk();

            // Iterates a copy so removing timestamps inside the loop leaves the enumeration
            // intact.
            foreach (long timestamp in unprocessedTimeStamps.ToList())
            {
                if (timestamp + this.PostTrigger + Tick < currentChunk.TimeStamp + currentChunk.Data.Length * Tick && timestamp - this.PreTrigger > 0)
                {
                    try
                    {
                        int[] spikeCutout = this.buffer.Read(timestamp - this.PreTrigger, timestamp + this.PostTrigger + Tick);

                        if (spikeCutout != null)
                        {
                            Spike spike = new Spike();
                            spike.Cutout = spikeCutout;
                            spike.Timestamp = timestamp;
                            spike.PreInterval = this.PreTrigger;
                            spike.PostInterval = this.PostTrigger;
                            // UnitID starts at 0 until a sorter assigns units.
                            spike.UnitID = 0;

                            spikeCutouts.Add(spike);
                        }
                    }
                    catch (IndexOutOfRangeException)
                    {

                    }
                    // Reached after both a successful read and a caught exception, so a timestamp
                    // whose read throws is dropped without a spike.
                    unprocessedTimeStamps.Remove(timestamp);
                }
            }

            return spikeCutouts;
        }

        /// <summary>
        /// Clearing this skips only the final threshold step; baseline windows are still measured
        /// and compared.
        /// </summary>
        public void SetThresholdEstimationEnabled(bool enabled)
        {
            estimateThresholds = enabled;
        }

        public class SpikeTimeStampsEventArgs : EventArgs
        {
			public int ID { get; }
			public List<long> TimeStamps { get; }
			public long From { get; }
			public long To { get; }

			public SpikeTimeStampsEventArgs(int id, List<long> timeStamps, long from, long to)
            {
                this.ID = id;
                this.TimeStamps = timeStamps;
                From = from;
                To = to;
            }
        }

		public class SpikeEventArgs : EventArgs
		{
			public int ID { get; }
			public List<Spike> Spikes { get; }

			public SpikeEventArgs(int id, List<Spike> spikes)
			{
				ID = id;
				Spikes = spikes;
			}
		}

        /// <summary>
        /// Values are in the same scaled units as RisingThresholdValue and FallingThresholdValue.
        /// </summary>
        public class SpikeThresholdsEventArgs : EventArgs
        {
			public int ID { get; }
			public long RisingThreshold { get; }
			public long FallingThreshold { get; }

			public SpikeThresholdsEventArgs(int id, long risingThreshold, long fallingThreshold) {
                ID = id;
                RisingThreshold = risingThreshold;
                FallingThreshold = fallingThreshold;
            }
		}

        public enum enDetectionType
        {
            Threshold,
            Slope
        }

        public enum enSlopeDetectionType
        {
            SlopeAmplitude,
            SlopeStdDev
        }
    }

    /// <summary>
    /// Keeps count, mean and the sum of squared deviations (mk) with Welford's running update, so
    /// samples needn't be stored. For example, adding 2, 4 and 6 gives means 2, 3 and 4 and mk 0, 2
    /// and 8, so variance is 8 / 2 = 4 and deviation 2.
    /// </summary>
    class Statistic
    {
        public int Count { get; private set; }
        public double Mean { get; private set; }
        public double Variance
        {
            get
            {
                // Sample variance divides by n − 1; fewer than two values, or an mk pushed below
                // zero by rounding, yield NaN.
                if (Count <= 1 || mk < 0)
                {
                    return double.NaN;
                }
                else
                {
                    return mk / (Count - 1);
                }
            }
        }

        public double StdDev
        {
            get
            {
                return Math.Sqrt(Variance);
            }
        }

        public double CV
        {
            get
            {
                return StdDev / Mean;
            }
        }

        public double SEM
        {
            get
            {
                return StdDev / Math.Sqrt(Count);
            }
        }

        object syncLock = new object();
        double mk;

        public Statistic()
        {
            Count = 0;
            Mean = 0.0;
        }

        public Statistic(double mean, double stdDev, int count)
        {
            this.Count = count;
            this.Mean = mean;
            if (count > 1)
            {
                // Rebuilds mk as sd² × (n − 1), so Variance returns sd² again.
                mk = stdDev * stdDev * (count - 1);
            }
            else
            {
                mk = 0;
            }
        }
        public void Add(double value)
        {
            lock (syncLock)
            {
                double delta;
                Count = Count + 1;
                delta = value - Mean;
                Mean = Mean + (delta / Count);
                mk = mk + delta * (value - Mean);
            }
        }

        /// <summary>
        /// Reverses Add for a value previously added; removing the last value returns to an empty
        /// state.
        /// </summary>
        public void Remove(double value)
        {
            lock (syncLock)
            { 
                Count = Count - 1;
                if (Count == 0)
                {
                    Mean = 0;
                    mk = 0;
                }
                else
                {
                    double delta = value - Mean;
                    Mean = Mean - (delta / Count);
                    mk = mk - delta * (value - Mean);
                }
            }
        }

        /// <summary>
        /// Replaces one previously added value without changing Count; the mean moves by the
        /// difference divided by Count.
        /// </summary>
        public void Update(double oldValue, double newValue)
        {
            lock (syncLock)
            { 
                double ds = newValue - oldValue;
                double dOld = oldValue - Mean;

                Mean = Mean + (ds / Count);

                double dNewUpdated = newValue - Mean;

                mk = mk + ds * (dOld + dNewUpdated);
            }
        }

        /// <summary>
        /// Recomputes in two passes, the mean first and then squared deviations from it; an empty
        /// list gives count 0 and mean 0.
        /// </summary>
        public void Set(List<double> values)
        {
            mk = 0;

            Count = values.Count;

            if (Count > 0)
            {
                Mean = values.Average();

                foreach (double value in values)
                {
                    mk = mk + (value - Mean) * (value - Mean);
                }
            }
            else
            {
                Mean = 0;
            }
        }

        public void Reset()
        {
            lock (syncLock) { Count = 0; Mean = 0.0; mk = 0; }
        }
    }
}
