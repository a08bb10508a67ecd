using System;
using System.Collections.Generic;
using System.Linq;

namespace Branelor.NeuroTools
{
    /// <summary>
    /// State machine splitting a stream of spike timestamps into bursts; the current state is held
    /// as a handler delegate that each step returns together with the remaining timestamps.
    /// </summary>
    public class BurstDetectorAlgorithm
    {
        public int ID { get; }

        public event EventHandler<BurstEventArgs> EvtBurstStart;
        public event EventHandler<BurstEventArgs> EvtBurstUpdate;
        public event EventHandler<BurstEventArgs> EvtBurstEnd;

        private readonly object settingsLock = new object();

        private Burst currentBurst = new Burst();
        private Burst tempBurst = new Burst();

        private long maxIntervalStart;
        private long maxIntervalEnd;
        private long minIntervalBetween;
        private long minDuration;
        private int minSpikeCount;

        private DelegateTimestampHandler detectionHandler;

        private long lastTimeStamp;
        private long timeStampOfLastStartedBurst = -1;

        public long MaxIntervalStart
        {
            get
            {
                return maxIntervalStart;
            }
            set
            {
                lock(settingsLock)
                {
                    maxIntervalStart = value;
                }
            }
        }

        public long MaxIntervalEnd
        {
            get
            {
                return maxIntervalEnd;
            }
            set
            {
                lock(settingsLock)
                {
                    maxIntervalEnd = value;
                }
            }
        }

        public long MinIntervalBetween
        {
            get
            {
                return minIntervalBetween;
            }
            set
            {
                lock(settingsLock)
                {
                    minIntervalBetween = value;
                }
            }
        }

        public long MinDuration
        {
            get
            {
                return minDuration;
            }
            set
            {
                lock(settingsLock)
                {
                    minDuration = value;
                }
            }
        }

        public int MinSpikeCount
        {
            get
            {
                return minSpikeCount;
            }
            set
            {
                lock(settingsLock)
                {
                    minSpikeCount = value;
                }
            }
        }

        public BurstDetectorAlgorithm(int id)
        {
            ID = id;
            // Starts outside any burst; the int.MinValue sentinels keep the first interval huge so
            // the first spike alone never opens a burst.
            detectionHandler = HandleOutsideState;
            lastTimeStamp = int.MinValue;
            timeStampOfLastStartedBurst = int.MinValue;
        }

        public void Reset()
        {
            lock(settingsLock)
            {
                currentBurst = new Burst();
                tempBurst = new Burst();
                detectionHandler = HandleOutsideState;
                lastTimeStamp = int.MinValue;
                timeStampOfLastStartedBurst = int.MinValue;
            }
        }

        /// <summary>
        /// Closes a burst that is still open so listeners always receive an end event before the
        /// state is cleared.
        /// </summary>
        public void Flush()
        {
            lock(settingsLock)
            {
                if(IsValidBurst(currentBurst) && !currentBurst.Finished)
                {
                    currentBurst.Finished = true;
                    SignalBurstEnd(currentBurst);
                }

                Reset();
            }
        }

        /// <summary>
        /// Lets the detector end an open burst on elapsed time alone when no further spikes arrive.
        /// </summary>
        public void SetCurrentTimestamp(long timeStamp)
        {
            lock(settingsLock)
            {
                if(IsValidBurst(currentBurst) && !currentBurst.Finished)
                {
                    // Did we actually have a valid burst? (But there are two special cases where no End State can be reached)
                    // (1) (timeStamp - currentBurst.Timestamp - currentBurst.Duration <= MinIntervalBetween)
                    // If a new time stamp appears within the "MinIntervalBetween", the burst detector is still in the End Transition state. (In this case it is not possible to set time stamp.)
                    // (2) if (tempBurst.SpikeCount == 1.)  If a single spike was found in the Middle Transition State, the State machine will turn into an Start State.
                    if(timeStamp - (currentBurst.Timestamp + currentBurst.Duration) <= MinIntervalBetween)
                    {
                        // Nothing to do, because Burst Detector is still waiting for new Spikes.
                    }
                    else if(tempBurst.SpikeCount == 1 && (tempBurst.Timestamp + tempBurst.Duration > currentBurst.Timestamp + currentBurst.Duration && tempBurst.Timestamp + tempBurst.Duration + MaxIntervalStart >= timeStamp)) // Not the case if last Spike found was not the stop of the burst. In this case we can never reach a start state.
                    {
                        // Start Transition State, Nothing to do because Burst Detector is still waiting for new Spikes.
                    }
                    else
                    {
                        // Set before the handler reset and the event so listeners see the burst as
                        // finished.
                        currentBurst.Finished = true;
                        detectionHandler = HandleOutsideState;
                        SignalBurstEnd(currentBurst);
                    }
                }
            }
        }

        /// <summary>
        /// The time stamps may not be empty.
        /// </summary>
        /// <param name="timeStamps"></param>
        public void AddTimestamps(List<long> timeStamps)
        {
            lock(settingsLock)
            {
                var bursts = new List<Burst>();
                // An open burst from an earlier call is carried over so it can receive update or
                // end events in this call.
                if(currentBurst.Duration > 0 && !currentBurst.Finished)
                {
                    bursts.Add(currentBurst);
                }

                var conf = new DetectionConfig(detectionHandler, timeStamps, bursts, false);
                // Each handler consumes timestamps up to its state change and returns the rest;
                // the loop stops once a handler reports no timestamps left.
                while(!conf.Finished)
                {
                    conf = conf.DetectionHandler(conf.TimeStamps, conf.Bursts);
                    detectionHandler = conf.DetectionHandler;
                }

                if(timeStamps.Count > 0)
                {
                    // Kept so the first interval of the next call is measured from the last spike
                    // of this one.
                    lastTimeStamp = timeStamps.Last();
                }

                foreach(var burst in bursts)
                {
                    if(IsValidBurst(burst))
                    {
                        if(burst.Finished) // Pot. burst is finished.
                        {
                            // A burst that starts and finishes within one call still gets a start
                            // event before its end.
                            if(timeStampOfLastStartedBurst != burst.Timestamp) // Is this burst already signaled by "BurstStart"
                            {
                                SignalBurstStart(burst);
                            }

                            SignalBurstEnd(burst);
                        }
                        else if(timeStampOfLastStartedBurst == burst.Timestamp) // Pot. burst was already started and is not finished yet.
                        {
                            SignalBurstUpdate(burst);
                        }
                        else // Start of burst got detected
                        {
                            SignalBurstStart(burst);
                        }
                    }
                }
            }
        }

        // A Transition from an out state to an in state happens starting at the end of a potential burst, with the first spike, which is less than maxIntervalBurst = MaxIntervalStart away.
        // So basically this is in the end of a potential spike. (If it has at least one spike).
        // Transition is |Burst| -(0 to maxIntervalStart)-#-(0 to maxIntervalBurst)-> |Burst|. (Minimum Distance to the last burst is maxIntervalStart + MaxIntervalBurst).
        // > MaxIntervalStart and < MaxIntervalBurst is not allowed.
        // No spikes in this state
        private DetectionConfig HandleOutsideState(List<long> timeStamps, List<Burst> bursts)
        {
            for(var i = 0; i < timeStamps.Count; i++)
            {
                var timePrevious = i == 0 ? lastTimeStamp : timeStamps[i - 1];
                var timeCurrent = timeStamps[i];
                var interval = timeCurrent - timePrevious;

                // Both limits must hold, so the effective opening interval is the smaller of
                // MaxIntervalStart and MaxIntervalEnd.
                if(interval <= MaxIntervalStart && interval <= MaxIntervalEnd)
                {
                    // The burst begins at the previous spike; two spikes 300 apart give Duration
                    // 300 and SpikeCount 2.
                    currentBurst = new Burst
                    {
                        Timestamp = timePrevious,
                        Duration = interval,
                        SpikeCount = 2, // we assume that the spike at timePrevious is also part of this burst, otherwise it could not have fulfilled these conditions.
                    };

                    // Can happen in unusual cases when two spikes are smaller or equal than the min burst duration
                    if(IsValidBurst(currentBurst))
                    {
                        // Current Burst is valid, so we can move to State: InState. (Remaining timeStamps can still start the transition state).
                        if(bursts.Count == 0 || bursts.All(x => x.Timestamp != currentBurst.Timestamp))
                        {
                            bursts.Add(currentBurst);
                        }

                        return MakeDetectionConfig(HandleInsideState, timeStamps, i + 1, bursts);
                    }

                    // Valid burst with spike count = 2 (minSpikeCount == 2) but such an Burst is too short, so the Burst will not count as Valid and we should move to a Transition Start Start (not yet in a new burst).
                    return MakeDetectionConfig(HandleTransitionStartState, timeStamps, i + 1, bursts);
                }
            }

            return new DetectionConfig(HandleOutsideState, timeStamps, bursts, true); // Finished without timestamps. Remain in Outstate with current burst untouched.
        }

        // A Transition from an In State to an Transition State happens with the first Spike, which has a distance greater than MaxInterval.
        // If minIntervalBetween reached:   |Burst| -(>minIntervalBetween)-> |No Burst|
        // If minIntervalBetween not reached: |Burst| -(0 to maxIntervalBurst)-#-(>maxIntervalBurst, <minIntervalBetween) -> Transition State  3  |Burst| (with spike Count = 1, and Duration starts at the lastSpike of the last finished burst)
        // Could not happen: |Burst| -(0 to maxIntervalBurst) -#-(>maxIntervalBurst, >maxIntervalBurst, < maxIntervalStart) -> Transition State 3 | -> Problem: Is the Burst already finished. Should be seperate Burst? It can't end before the next Transition State 3.
        // The State Machine Actually handles this, so this is not a real problem. E.g. This is equal to |Burst|-(0 to MaxIntervalBurst)-#-(> MaxIntervalBurst < MinIntervalBetween)->Trans. State 3-(<TransitionMaxStart)-#2=State2=#-(>MaxIntervalBurst, < MinIntervalBetween)-> Trans. State 3-(< TransitionMaxStart)-#2=State2=#...
        private DetectionConfig HandleTransitionStartState(List<long> timeStamps, List<Burst> bursts)
        {
            for(var i = 0; i < timeStamps.Count; i++)
            {
                // Gap from the end of the current candidate; its end is Timestamp + Duration.
                var timeDistToLastBurstStop = timeStamps[i] - (currentBurst.Timestamp + currentBurst.Duration);

                // A gap beyond both limits drops the candidate entirely; it never became valid, so
                // nothing is signalled.
                if(timeDistToLastBurstStop > MinIntervalBetween && timeDistToLastBurstStop > MaxIntervalEnd)
                {
                    currentBurst = new Burst();
                    lastTimeStamp = timeStamps[i];
                    return MakeDetectionConfig(HandleOutsideState, timeStamps, i + 1, bursts);
                }

                if(timeDistToLastBurstStop > MaxIntervalEnd)
                {
                    lastTimeStamp = timeStamps[i];
                    // Create Temporary Burst (like first spike).
                    tempBurst = new Burst
                    {
                        Timestamp = currentBurst.Timestamp + currentBurst.Duration,
                        Duration = timeDistToLastBurstStop,
                        SpikeCount = 1, // (last spike in the old)
                    };

                    return MakeDetectionConfig(HandleTransitionEndState, timeStamps, i + 1, bursts);
                }

                // A spike within MaxIntervalEnd extends the candidate, adding the gap to its
                // duration.
                currentBurst.SpikeCount += 1;
                currentBurst.Duration += timeDistToLastBurstStop;

                // Could happen that valid burst is detected again that burst is already finished.
                if(IsValidBurst(currentBurst))
                {
                    if(bursts.Count == 0 || bursts.All(x => x.Timestamp != currentBurst.Timestamp))
                    {
                        bursts.Add(currentBurst);
                    }

                    return MakeDetectionConfig(HandleInsideState, timeStamps, i + 1, bursts);
                }
            }

            return new DetectionConfig(HandleTransitionStartState, timeStamps, bursts, true);
        }

        // A Transition from an In-State to an Out-State happens with the first Spike, which has distance greater than maxIntervalEnd.
        // Distance <= minIntervalBetween: |Burst|-#-(greater or equal maxIntervalEnd, less or equal minIntervalBetween)->#-|Burst| (with updated spike count and duration).
        // Distance > MinIntervalBetween and <= maxIntervalEnd: |Burst|-#-(greater or equal maxIntervalEnd, > maxIntervalBetween)-#-(Transition to OutState 3.), and store finished burst.
        // Distance > MinIntervalBetween and > MaxIntervalEnd: |Burst|-#-(>minIntervalBetween, > maxIntervalEnd)->| -> Transition To OutState and store finished burst.
        // timeStamps should not be empty.
        private DetectionConfig HandleInsideState(List<long> timeStamps, List<Burst> bursts)
        {
            for(var i = 0; i < timeStamps.Count; i++)
            {
                var timeDistToLastBurstStop = timeStamps[i] - (currentBurst.Timestamp + currentBurst.Duration);

                // A gap beyond both limits ends the burst; it was already added to the list, so it
                // is only marked finished here.
                if(timeDistToLastBurstStop > MinIntervalBetween && timeDistToLastBurstStop > MaxIntervalEnd)
                {
                    currentBurst.Finished = true;
                    currentBurst = new Burst();
                    tempBurst = new Burst();
                    lastTimeStamp = timeStamps[i];
                    return MakeDetectionConfig(HandleOutsideState, timeStamps, i + 1, bursts);
                }

                // The gap exceeds MaxIntervalEnd but not MinIntervalBetween, so spikes are
                // gathered in tempBurst in case the burst resumes.
                if(timeDistToLastBurstStop > MaxIntervalEnd)
                {
                    tempBurst = new Burst
                    {
                        Timestamp = currentBurst.Timestamp + currentBurst.Duration,
                        Duration = timeDistToLastBurstStop,
                        SpikeCount = 1, // (last spike in the old)
                    };

                    // The next interval is measured from this spike, which is the end of
                    // tempBurst.
                    lastTimeStamp = tempBurst.Timestamp + tempBurst.Duration;
                    return MakeDetectionConfig(HandleTransitionEndState, timeStamps, i + 1, bursts);
                }

                currentBurst.SpikeCount += 1;
                currentBurst.Duration += timeDistToLastBurstStop;
            }

            return new DetectionConfig(HandleInsideState, timeStamps, bursts, true);
        }

        // A Transition from an Transition State to an In-State happens with the first Spike, which has distance smaller than maxIntervalStart (which is equal to maxIntervalEnd).
        // (Note: It can happen that a valid burst is found here, but two problems are left: (1) the last timestamps of the burst was already found and (2) if in Transitiion State 3,
        // two or more (but not enough for a Burst by themselves) are found valid bursts will be added with the first found of the bunch to the final burst, which will falsely increase the duration and cpike count of the final burst.
        // This was accepted because it is less problemtatic than to Big, because this must not but could happen.
        // (like this: |Burst|-(0 to MaxIntervalBurst)-#-(> MaxIntervalBurst < MinIntervalBetween)->Trans. State 3-(<TransitionMaxStart)-#2*=State2=#-(>MaxIntervalBurst, < MinIntervalBetween)-#3*-(< TransitionMaxStart)-#4*=State2*=#... (which forms a valid burst but was detected before.)
        // The problem here is that 1* is already in the found bursts and that 2* and 4* will increase correct Burst by wrong Duration and SpikeCount.
        // If MinIntervalBetween and maxIntervalEnd is reached: |Burst|-#-(0 to maxIntervalBurst)#- (>MinIntervalBetween) -> | - update the saved burst to finished.
        // If MaxIntervalStart == MaxIntervalEnd || maxIntervalEnd is reached: |Burst| - #-(0 to maxIntervalBurst)#-(>maxIntervalBurst) -> Transition 3.
        private DetectionConfig HandleTransitionEndState(List<long> timeStamps, List<Burst> bursts)
        {
            for(var i = 0; i < timeStamps.Count; i++)
            {
                var timePrevious = i == 0 ? lastTimeStamp : timeStamps[i - 1];
                var time = timeStamps[i];
                var interval = time - timePrevious;

                // Interval <= MaxIntervalEnd == MaxIntervalStart
                if(interval <= MaxIntervalStart && interval <= MaxIntervalEnd)
                {
                    // Resuming merges the gap and all spikes gathered in tempBurst into the burst,
                    // so its end follows the latest spike.
                    currentBurst.Duration += tempBurst.Duration + interval;
                    currentBurst.SpikeCount += tempBurst.SpikeCount + 1; // + 1 is the current Spike, because the duration as Spike Count doesn't count the starting Spike.
                    tempBurst = new Burst();

                    // Could happen that valid burst is detected, but was already added, because it was already finished.
                    if(IsValidBurst(currentBurst))
                    {
                        if(bursts.Count == 0 || bursts.All(x => x.Timestamp != currentBurst.Timestamp))
                        {
                            bursts.Add(currentBurst);
                        }

                        return MakeDetectionConfig(HandleInsideState, timeStamps, i + 1, bursts);
                    }

                    return MakeDetectionConfig(HandleTransitionStartState, timeStamps, i + 1, bursts);
                }

                // Temp-#-(0 to maxIntervalBurst)-#-(MinIntervalBetween reached or no other condition reached))
                tempBurst.SpikeCount += 1;
                tempBurst.Duration += interval;

                // The burst ends only when the distance from its end exceeds MinIntervalBetween
                // and the last interval also exceeds MaxIntervalEnd.
                if(timeStamps[i] - (currentBurst.Timestamp + currentBurst.Duration) > MinIntervalBetween && interval > MaxIntervalEnd)
                {
                    currentBurst.Finished = true;
                    currentBurst = new Burst();
                    tempBurst = new Burst();
                    lastTimeStamp = timeStamps[i];
                    return MakeDetectionConfig(HandleOutsideState, timeStamps, i + 1, bursts);
                }
            }

            return new DetectionConfig(HandleTransitionEndState, timeStamps, bursts, true);
        }

        private DetectionConfig MakeDetectionConfig(DelegateTimestampHandler handler, List<long> timeStamps, int i, List<Burst> bursts)
        {
            // At the end of the list the config is marked finished, so AddTimestamps leaves its
            // loop.
            if(i < timeStamps.Count)
            {
                return new DetectionConfig(handler, timeStamps.GetRange(i, timeStamps.Count - i), bursts, false);
            }
            return new DetectionConfig(handler, new List<long>(), bursts, true);
        }

        /// <summary>
        /// Both thresholds are inclusive; with MinSpikeCount 3 and MinDuration 1000, 3 spikes
        /// spanning 1000 qualify.
        /// </summary>
        private bool IsValidBurst(Burst burst)
        {
            return burst.SpikeCount >= MinSpikeCount && burst.Duration >= MinDuration;
        }

        private void SignalBurstStart(Burst burst)
        {
            // Recorded so later calls can tell start already went out for this burst.
            timeStampOfLastStartedBurst = burst.Timestamp;
            EvtBurstStart?.Invoke(this, new BurstEventArgs(ID, burst));
        }

        private void SignalBurstUpdate(Burst burst)
        {
            EvtBurstUpdate?.Invoke(this, new BurstEventArgs(ID, burst));
        }

        private void SignalBurstEnd(Burst burst)
        {
            EvtBurstEnd?.Invoke(this, new BurstEventArgs(ID, burst));
        }

        private delegate DetectionConfig DelegateTimestampHandler(List<long> timeStamps, List<Burst> bursts);

        private class DetectionConfig
        {
            public DelegateTimestampHandler DetectionHandler { get; }
            public List<long> TimeStamps { get; }

            /// <summary>All Bursts that have been discovered within TimeStamps.</summary>
            public List<Burst> Bursts { get; }

            public bool Finished { get; }

            public DetectionConfig(DelegateTimestampHandler detectionHandler, List<long> timeStamps, List<Burst> bursts, bool finished)
            {
                DetectionHandler = detectionHandler;
                TimeStamps = timeStamps;
                Bursts = bursts;
                Finished = finished;
            }
        }

        public class BurstEventArgs : EventArgs
        {
            public int ChannelID { get; }
            public Burst Burst { get; }

            public BurstEventArgs(int channelID, Burst burst)
            {
                ChannelID = channelID;
                Burst = burst;
            }
        }
    }
}
