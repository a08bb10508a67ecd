using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using Branelor.MathTools.PeakDetection;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Branelor.NeuroTools
{
  /// <summary>
  /// Network burst detection algorithm which detects network bursts from parallel burst trains of multiple channels.
  /// This algorithm is inspired by the
  /// <a href="https://pubmed.ncbi.nlm.nih.gov/20880413/">paper of Hennig, 2010</a>.
  /// </summary>
  public class NetworkBurstDetectorAlgorithm
  {
    /// <summary>
    /// Enum with different possibilities to extract spike counts.
    /// </summary>
    public enum enSpikeCountMode
    {
      /// <summary>
      /// No spikes will be extracted.
      /// </summary>
      NoSpikesExtracted,
      /// <summary>
      /// All spikes in the burst durations of all participating channels will be counted.
      /// </summary>
      SpikesInParticipatingBursts,
      /// <summary>
      /// All spikes in the extracted duration of the network burst will be counted.
      /// </summary>
      AllSpikesInDuration
    }

    /// <summary>
    /// Always positive ID of the algorithm instance.
    /// </summary>
    public int ID { get; }

    /// <summary>
    /// Minimum number of distinct channels bursting during one Network Burst.<br/>
    /// All channels participating over the duration of the network burst are counted, not only the channels bursting at the same time.
    /// </summary>
    public int MinChannelsActive { get; set; }

    /// <summary>
    /// Minimum of simultaneously bursting channels to be accepted as a NetworkBurst.
    /// </summary>
    public int MinSimultaneousChannels { get; set; }

    /// <summary>
    /// The minimum distance between peaks as a fraction of the duration of the full Network Burst.<br/>
    /// A value of 0.05 would give a minimum peak distance of 5% of the duration.
    /// </summary>
    public double MinPeakDistance { get; set; }

    /// <summary>
    /// The minimum peak height as a fraction of the maximum spikes at the same time in the network burst from which the peak is extracted.<br/>
    /// A value of 0.4 would give a threshold of 40% of the maximum spikes at the same time in the full Network Burst.
    /// </summary>
    public double MinPeakHeight { get; set; }

    /// <summary>
    /// The minimum void to accept the peak for detecting network burst split points.<br/>
    /// The void is defined as <code>1 - min_p / sqrt(peak_p1 * peak_p2)</code>, where <code>min_p</code> is the minimum between the peaks
    /// (Probability P(t) of the channels participation in a network burst) and <code>peak_p1</code> and <code>peak_p2</code><br/>
    /// are the peaks itself at this point. A void of 1 or above means that the void between the peaks reaches zero.
    /// </summary>
    public double MinPeakVoid { get; set; }

    /// <summary>
    /// Max delay for burst decision. Delays all burst decisions by this delay, so that bursts that are bursts that become a burst beause of
    /// one slow spike the decision comes after this spike. As short as possible, as it adds as delay. Zero disables max delay. Events that are detected
    /// after the last event do not delay. Recommended: Minimum burst end times of all channels.
    /// </summary>
    public long MaxSpikeBurstDecisionDelay { get; set; }

    /// <summary>
    /// Enable extracting spike counts during detection.
    /// </summary>
    public enSpikeCountMode SpikeCountMode { get; set; }

    /// <summary>
    /// Removes zero channel activities at the beginning and end of a network burst if enabled.
    /// </summary>
    public bool PruneBurstEnd { get; set; }

    /// <summary>
    /// Channel burst activity pending for the next detection. Ensure thread safety on read and write.
    /// </summary>
    public List<ChannelBurstActivity> PendingActivity { get; private set; }

    /// <summary>
    /// Network burst detected event. Fires when a new network burst has been detected and finished.
    /// </summary>
    public event EventHandler<NetworkBurstEventArgs> EvtNetworkBurstDetected;

    /// <summary>
    /// Spike count request event for asynchronous spike count extraction. Fires when a new network burst is detected and <see cref="SpikeCountMode"/> is not <see cref="enSpikeCountMode.NoSpikesExtracted"/>.
    /// </summary>
    public event EventHandler<SpikeCountRequestEventArgs> EvtRequestSpikeCount;

    public NetworkBurstDetectorAlgorithm(int id)
    {
      ID = id;
      MinChannelsActive = 5;
      MinSimultaneousChannels = 3;
      MinPeakDistance = 0.05;
      MinPeakHeight = 0.2;
      MinPeakVoid = 0.75;
      MaxSpikeBurstDecisionDelay = 0;
      SpikeCountMode = enSpikeCountMode.AllSpikesInDuration;
      PruneBurstEnd = false;
      PendingActivity = new List<ChannelBurstActivity>();
    }

    public class NetworkBurstEventArgs : EventArgs
    {
      public int ID { get; }
      public NetworkBurst NetworkBurst { get; }

      public NetworkBurstEventArgs(int id, NetworkBurst networkBurst)
      {
        ID = id;
        NetworkBurst = networkBurst;
      }
    }

    public class SpikeCountRequestEventArgs : EventArgs
    {
      public int ID { get; }
      public enSpikeCountMode SpikeCountMode { get; }
      public long From { get; }
      public long To { get; }
      public List<ChannelBurstActivity> Participating { get; }
      public Action<int, int> SetSpikeCountCallback { get; }

      public SpikeCountRequestEventArgs(int id, enSpikeCountMode spikeCountMode, NetworkBurst nb)
      {
        ID = id;
        SpikeCountMode = spikeCountMode;
        // The callback writes the counts into the NetworkBurst that this request was made for.
        SetSpikeCountCallback = (count, channelCount) => { nb.SetSpikeCount(count, spikeCountMode, channelCount); };
        From = nb.Timestamp;
        To = nb.Timestamp + nb.Duration;
        // A participant list is built only when spikes are counted inside the participating
        // bursts; in the other mode it stays null.
        if (spikeCountMode == enSpikeCountMode.SpikesInParticipatingBursts)
        {
          Participating = nb.ChannelActivities.ToList();
        }
      }
    }

    /// <summary>
    /// A burst tagged with its source channel, so edges from different channels can be merged into
    /// one timeline.
    /// </summary>
    private class BurstWithId : Burst
    {
      public int ChannelID { get; private set; }

      /// <summary>
      /// Creates a <see cref="BurstWithId"/> instance from a burst and a channelID
      /// </summary>
      /// <param name="channelID">the ID of the parent channel</param>
      /// <param name="burst">the original burst</param>
      /// <returns>A burst with ID instance.</returns>
      public static BurstWithId CreateFromBurst(int channelID, Burst burst)
      {
        BurstWithId result = new BurstWithId();
        // The fields are copied into a new instance, so the tag does not change the caller's Burst
        // objects.
        result.Copy(burst);
        result.ChannelID = channelID;
        return result;
      }
    }

    /// <summary>
    /// One start edge (+1) or end edge (-1) of a channel burst at a given time.
    /// </summary>
    private class BurstDifferential
    {
      public long Timestamp { get; private set; }
      public int Differential { get; private set; }

      public int ChannelID { get; private set; }

      /// <summary>
      /// Creates a <see cref="BurstDifferential"/> instance from a burst start.
      /// </summary>
      /// <param name="burst">The burst with an ID from a single channel.</param>
      /// <returns>A burst differential return instance for the given burst start.</returns>
      public static BurstDifferential FromBurstStart(BurstWithId burst)
      {
        return new BurstDifferential() { Timestamp = burst.Timestamp, Differential = 1, ChannelID = burst.ChannelID };
      }

      /// <summary>
      /// Creates a <see cref="BurstDifferential"/> instance from a burst end.
      /// </summary>
      /// <param name="burst">The burst with an ID from a single channel.</param>
      /// <returns>A burst differential return instance for the given burst end.</returns>
      public static BurstDifferential FromBurstEnd(BurstWithId burst)
      {
        return new BurstDifferential() { Timestamp = burst.Timestamp + burst.Duration, Differential = -1, ChannelID = burst.ChannelID };
      }
    }

    /// <summary>
    /// Detects network bursts based on parallel input bursting trains. Returns a list of the detected network bursts.
    /// </summary>
    /// <param name="bursts">New bursts to be detected.</param>
    /// <returns>The network bursts detected in the given bursts, giving the same result as if the bursts were detected in parallel. New bursts can be added using <see cref="AddBursts"/>. Can lead to ArgumentException if input burst class is used elsewhere, if bursts in burst trains are overlapping or not ordered.</returns>
    /// <seealso cref="AddBursts"/>
    public List<NetworkBurst> Detect(Dictionary<int, List<Burst>> bursts)
    {
      List<List<ChannelBurstActivity>> overlapping = GetOverlappingBursts(GetSimultaneousBursts(CreateBurstsWithIds(bursts)));
      List<NetworkBurst> result = ProcessOverlappingBursts(overlapping);
      SignalNetworkBursts(result);
      return result;
    }

    private List<NetworkBurst> ProcessOverlappingBursts(List<List<ChannelBurstActivity>> overlapping)
    {
      List<NetworkBurst> result = new List<NetworkBurst>();

      // find valid network bursts
      foreach (List<ChannelBurstActivity> overlappingBurst in GetValidNetworkBursts(overlapping))
      {
        // split network bursts
        List<List<ChannelBurstActivity>> split = SplitNetworkBurst(overlappingBurst);

        foreach (List<ChannelBurstActivity> network in GetValidNetworkBursts(split))
        {
          NetworkBurst nb = new NetworkBurst();
          nb.Timestamp = network[0].Timestamp;
          nb.Duration = network.Last().Timestamp - network[0].Timestamp;
          nb.ChannelActivities = network;
          result.Add(nb);
        }
      }

      return result;
    }

    private static List<BurstWithId> CreateBurstsWithIds(Dictionary<int, List<Burst>> bursts)
    {
      List<BurstWithId> result = new List<BurstWithId>();
      foreach (int chan in bursts.Keys)
      {
        result.AddRange(bursts[chan].Select(x => BurstWithId.CreateFromBurst(chan, x)));
      }
      return result;
    }

    /// <summary>
    /// Add bursts to existing <see cref="PendingActivity"/> list and outputs the detected Network Burst if they could be detected based on the new input so far.<br/>
    /// New bursts which have been incompletely detected will be added to <see cref="PendingActivity"/> for detecting them in the next call of this method. To clear the <see cref="PendingActivity"/> use the <see cref="Flush"/> method.
    /// </summary>
    /// <param name="bursts">Bursts to be detected from.</param>
    /// <returns>Network Bursts when detected. Empty if no network burst finished detected.</returns>
    public List<NetworkBurst> AddBursts(Dictionary<int, List<Burst>> bursts)
    {
      List<BurstWithId> burstsWithIds = CreateBurstsWithIds(bursts);

      // The pending ticks are appended after a fresh zero tick at time 0, and the new
      // differentials are applied on top of them, so a burst started in an earlier call can be
      // ended by its end edge in this call.
      List<ChannelBurstActivity> simultaneous = MergeToSimultaneousBursts(PendingActivity, burstsWithIds);
      // The reference time is the newest activity tick, so the delay is measured from the latest
      // burst edge rather than the wall clock; with no ticks it is 0.
      var split = SplitOffActivityBeforeMinBurstDuration(simultaneous, simultaneous.LastOrDefault()?.Timestamp ?? 0);
      return ProcessAnalyzeableAndPendingBursts(split, simultaneous);
    }

    private List<NetworkBurst> ProcessAnalyzeableAndPendingBursts((List<ChannelBurstActivity> Analyzeable, List<ChannelBurstActivity> Pending) split, List<ChannelBurstActivity> simultaneous)
    {
      List<List<ChannelBurstActivity>> overlapping = GetOverlappingBursts(split.Analyzeable);
      List<NetworkBurst> result = ProcessOverlappingBursts(overlapping);
      // Remove old activities
      if (split.Analyzeable.Count > 0 && split.Analyzeable.Last().ActiveCount > 0)
      {
        // The last zero-activity tick marks where the open network burst began; everything after
        // it is kept so it can be detected again with more data.
        int removeIndex = split.Analyzeable.FindLastIndex(x => x.ActiveCount == 0);
        if (removeIndex >= 0 && removeIndex < split.Analyzeable.Count) // Overlapping burst found => drop all channel activity ticks before the last activity start tick
        {
          this.PendingActivity = split.Analyzeable.Skip(removeIndex + 1).ToList();
          this.PendingActivity.AddRange(split.Pending);
        }
        else // no overlapping bursts found => all backlog data is kept
        {
          // Without any quiet tick, the whole merged activity, including the leading zero tick, is
          // kept for the next call.
          this.PendingActivity = simultaneous.ToList();
        }
      }
      else
      {
        // The analyzeable part ended quiet, so every network burst in it is complete and only the
        // delayed tail stays pending.
        this.PendingActivity = split.Pending;
      }

      // Events are raised only after PendingActivity has been updated, so handlers see the new
      // backlog.
      SignalNetworkBursts(result);
      return result;
    }

    /// <summary>
    /// Clears all old data, so new network bursts can be detected on new data.
    /// </summary>
    public void Reset()
    {
      // Only the backlog is cleared; the detection parameters and event subscriptions stay as they
      // are.
      this.PendingActivity.Clear();
    }

    /// <summary>
    /// Clears all old network burst data and detects network bursts possible from old data already added through <see cref="AddBursts"/>.
    /// </summary>
    /// <returns>The network bursts detected from the pending data.</returns>
    public List<NetworkBurst> Flush()
    {
      // Without pending activity nothing is analysed and no events fire; an empty list is
      // returned.
      if (this.PendingActivity.Count > 0)
      {
        List<List<ChannelBurstActivity>> overlapping = GetOverlappingBursts(PendingActivity);
        List<NetworkBurst> result = ProcessOverlappingBursts(overlapping);
        PendingActivity.Clear();
        SignalNetworkBursts(result);
        Reset();
        return result;
      }
      else
      {
        Reset();
        return new List<NetworkBurst>();
      }
    }

    private void SignalNetworkBursts(List<NetworkBurst> bursts)
    {
      foreach (NetworkBurst nb in bursts)
      {
        if (SpikeCountMode != enSpikeCountMode.NoSpikesExtracted)
        {
          EvtRequestSpikeCount?.Invoke(this, new SpikeCountRequestEventArgs(this.ID, SpikeCountMode, nb));
        }
        EvtNetworkBurstDetected?.Invoke(this, new NetworkBurstEventArgs(this.ID, nb));
      }
    }

    private (List<ChannelBurstActivity> Analyzeable, List<ChannelBurstActivity> Pending) SplitOffActivityBeforeMinBurstDuration(List<ChannelBurstActivity> simultaneous, long timeStamp)
    {
      // A zero delay or no activity means everything can be analysed right away and nothing is
      // held back.
      if (this.MaxSpikeBurstDecisionDelay == 0 || simultaneous.Count == 0)
      {
        return (simultaneous.ToList(), new List<ChannelBurstActivity>());
      }

      // The last activity tick at least MaxSpikeBurstDecisionDelay older than timeStamp closes the
      // analyzeable part. Example: delay 50, newest tick at 1000 gives a cut at the last tick with
      // Timestamp <= 950.
      int splitIndex = simultaneous.FindLastIndex(x => x.Timestamp <= timeStamp - MaxSpikeBurstDecisionDelay);

      if (splitIndex < 0) // all possible network bursts are pending
      {
        return (new List<ChannelBurstActivity>(), simultaneous.ToList());
      }
      else if (splitIndex >= simultaneous.Count - 1) // all possible network bursts are analyzeable
      {
        return (simultaneous.ToList(), new List<ChannelBurstActivity>());
      }
      else // Some network bursts are analyzeable, but some are too close to the burst end time. They get delayed until they are old enough so no spikes are missing.
      {
        List<ChannelBurstActivity> analyzeable = simultaneous.GetRange(0, splitIndex + 1);
        List<ChannelBurstActivity> unfinished = simultaneous.GetRange(splitIndex + 1, simultaneous.Count - splitIndex - 1);
        return (analyzeable, unfinished);
      }
    }

    private List<List<ChannelBurstActivity>> SplitNetworkBurst(List<ChannelBurstActivity> networkBurst)
    {
      var result = new List<List<ChannelBurstActivity>>();
      // Timestamps are divided by 1000 to get the millisecond grid of the participation vector.
      // Example: 200000 wide with MinPeakDistance 0.05 gives 10 samples.
      double minPeakDistance = (networkBurst.Last().Timestamp - networkBurst[0].Timestamp) * 1E-3 * MinPeakDistance;
      // The height threshold is relative to this burst's own maximum. Example: 10 channels at most
      // with 0.2 gives 2.
      double minPeakHeight = networkBurst.Max(x => x.ActiveCount) * MinPeakHeight;

      Vector<double> networkBurstParticipation = GetNetworkBurstParticipation(networkBurst);
      FindPeaksPython peakFinder = new FindPeaksPython() { MinPeakDistance = minPeakDistance, MinPeakHeight = minPeakHeight, Tick = 1 };
      List<Peak> peaks = peakFinder.FindPeaks(networkBurstParticipation).ToList();

      if (peaks.Count == 0)
      {
        result.Add(PruneNetworkBurst(networkBurst));
        return result;
      }

      List<int> splitPoints = GetNetworkBurstSplitPoints(peaks, networkBurstParticipation);

      if (splitPoints.Count == 0)
      {
        result.Add(PruneNetworkBurst(networkBurst));
        return result;
      }

      int burstIndex = 0;
      int start = 0;
      foreach (int splitPoint in splitPoints)
      {
        // A split point is a millisecond index; it is mapped back to timestamp units with the same
        // factor of 1000 to find the first tick at or after it.
        while (burstIndex < networkBurst.Count && networkBurst[burstIndex].Timestamp < splitPoint * 1000 + networkBurst[0].Timestamp)
        {
          burstIndex++;
        }

        // A split point past the last tick is ignored, and the remaining ticks go into one final
        // part.
        if (burstIndex == networkBurst.Count)
        {
          break;
        }

        // The tick at the split is included in both neighbouring parts, as the end of one and the
        // start of the next.
        result.Add(PruneNetworkBurst(networkBurst.GetRange(start, burstIndex - start + 1)));
        start = burstIndex;
      }
      result.Add(PruneNetworkBurst(networkBurst.GetRange(start, networkBurst.Count - start)));

      return result;
    }

    private List<ChannelBurstActivity> PruneNetworkBurst(List<ChannelBurstActivity> networkBurst)
    {
      if (networkBurst.Count == 0)
      {
        return new List<ChannelBurstActivity>();
      }

      int startBurstIndex = 0;
      // Leading ticks with at most one active channel are dropped, but at least one tick is always
      // kept.
      while (startBurstIndex < networkBurst.Count - 1 && networkBurst[startBurstIndex].ActiveCount <= 1)
      {
        startBurstIndex++;
      }

      int endBurstIndex = networkBurst.Count - 1;
      while (PruneBurstEnd && endBurstIndex > 0 && networkBurst[endBurstIndex].ActiveCount <= 1)
      {
        endBurstIndex--;
      }

      // One tick past the last active tick is kept so the burst ends on the tick where activity
      // drops; the Min keeps the range inside the list.
      int prunedLength = Math.Min(networkBurst.Count - startBurstIndex, endBurstIndex - startBurstIndex + 2);

      return networkBurst.GetRange(startBurstIndex, prunedLength);
    }

    private List<int> GetNetworkBurstSplitPoints(List<Peak> peaks, Vector<double> participation)
    {
      int i = 0;
      var x1 = peaks[0];
      var result = new List<int>();
      while (i < peaks.Count - 1)
      {
        var x2 = peaks[i + 1];
        Vector<double> fullBurst = participation.SubVector((int)x1.TimeStamp, (int)(x2.TimeStamp - x1.TimeStamp));
        int minIndex = fullBurst.MinimumIndex();
        double yMin = participation[(int)x1.TimeStamp + minIndex];
        // Each valley is measured from the last accepted peak x1, so peaks that are too shallow to
        // split are skipped and x1 stays in place.
        if (Void(participation[(int)x1.TimeStamp], participation[(int)x2.TimeStamp], yMin) > MinPeakVoid)
        {
          // The split is placed at the lowest participation between the two peaks.
          result.Add((int)x1.TimeStamp + minIndex);
          x1 = x2;
        }
        i++;
      }

      return result;
    }

    /// <summary>
    /// Creates the participation vector as the count of active channels per 1 ms.
    /// </summary>
    /// <param name="networkBurst">The network burst with each net channel burst activity tick.</param>
    /// <returns>A vector with each value per 1 ms until network burst completion with the current channel activity for this millisecond.</returns>
    internal static Vector<double> GetNetworkBurstParticipation(List<ChannelBurstActivity> networkBurst)
    {
      // The vector has one entry per millisecond, rounded up. Example: a span of 2500 timestamp
      // units gives 3 entries.
      Vector<double> participation = DenseVector.Create((int)Math.Ceiling((networkBurst.Last().Timestamp - networkBurst[0].Timestamp) * 1E-3), 0.0);

      double networkBurstStartInMilliseconds = networkBurst[0].Timestamp * 1E-3;
      // The last tick only closes the span and writes no value of its own.
      for (int i = 0; i < networkBurst.Count - 1; i++)
      {
        ChannelBurstActivity burst = networkBurst[i];
        ChannelBurstActivity nextBurst = networkBurst[i + 1];
        // The conversion to int drops the fraction, so ticks inside the same millisecond overwrite
        // each other and the later tick wins.
        int relativeStart = (int)(burst.Timestamp * 1E-3 - networkBurstStartInMilliseconds);
        int length = (int)Math.Ceiling((nextBurst.Timestamp - burst.Timestamp) * 1E-3);
        // Each tick fills at least one entry and never writes past the end of the vector.
        length = Math.Max(1, Math.Min(length, participation.Count - relativeStart));
        Vector<double> subVector = DenseVector.Create(length, burst.ActiveCount);
        participation.SetSubVector(relativeStart, length, subVector);
      }

      return participation;
    }

    private List<List<ChannelBurstActivity>> GetValidNetworkBursts(List<List<ChannelBurstActivity>> potentialNetworkBursts)
    {
      var result = new List<List<ChannelBurstActivity>>();
      foreach (var potentialNetworkBurst in potentialNetworkBursts)
      {
        if (IsValidNetworkBurst(potentialNetworkBurst))
        {
          result.Add(potentialNetworkBurst);
        }
      }
      return result;
    }

    private bool IsValidNetworkBurst(List<ChannelBurstActivity> overlappingBurst)
    {
      var uniqueChannels = new HashSet<int>();
      var maxCount = 0;
      foreach (var channelBurstSet in overlappingBurst)
      {
        uniqueChannels.UnionWith(channelBurstSet.BurstingChannels);
        maxCount = Math.Max(maxCount, channelBurstSet.ActiveCount);
      }
      // A burst must reach both limits: enough distinct channels over its whole span, and enough
      // channels active at the same time.
      return uniqueChannels.Count >= MinChannelsActive && maxCount >= MinSimultaneousChannels;
    }

    private static List<List<ChannelBurstActivity>> GetOverlappingBursts(List<ChannelBurstActivity> simultaneousBursts)
    {
      var result = new List<List<ChannelBurstActivity>>();
      if (simultaneousBursts.Count > 1)
      {
        var overlappingBurst = new List<ChannelBurstActivity>();
        // A leading tick with fewer than two active channels is skipped. Each group ends at and
        // includes a zero-activity tick, and only groups with more than one tick are kept.
        for (int i = simultaneousBursts[0].ActiveCount < 2 ? 1 : 0; i < simultaneousBursts.Count; i++)
        {
          overlappingBurst.Add(simultaneousBursts[i]);

          if (simultaneousBursts[i].ActiveCount == 0)
          {
            if (overlappingBurst.Count > 1)
            {
              result.Add(overlappingBurst);
            }
            overlappingBurst = new List<ChannelBurstActivity>();
          }
        }
      }
      return result;
    }

    private static List<ChannelBurstActivity> GetSimultaneousBursts(IEnumerable<BurstWithId> bursts)
    {
      List<ChannelBurstActivity> simulBursts = new List<ChannelBurstActivity>();
      List<BurstDifferential> differentials = GetBurstDifferentials(bursts);
      // A zero tick at time 0 seeds the list, so the first burst start has a quiet tick in front
      // of it.
      simulBursts.Add(new ChannelBurstActivity(0, new HashSet<int>()));
      GetSimultaneousFromDifferentials(differentials, simulBursts);

      return simulBursts;
    }

    private static void GetSimultaneousFromDifferentials(List<BurstDifferential> differentials, List<ChannelBurstActivity> simultaneous)
    {
      foreach (BurstDifferential diff in differentials)
      {
        var lastBurst = simultaneous.Last();
        // An edge earlier than the newest tick cannot be appended in order, so it is merged into
        // the existing ticks instead.
        if (diff.Timestamp < lastBurst.Timestamp)
        {
          HandleMissingActivity(simultaneous, diff);
        }
        else
        {
          // An edge at the same time as the newest tick changes that tick in place; a later edge
          // gets a new tick that copies the current channel set.
          ChannelBurstActivity current = lastBurst;
          if (diff.Timestamp > lastBurst.Timestamp)
          {
            current = new ChannelBurstActivity(diff.Timestamp, new HashSet<int>(lastBurst.BurstingChannels));
          }
          if (diff.Differential == 1)
          {
            current.BurstingChannels.Add(diff.ChannelID);
          }
          else
          {
            current.BurstingChannels.Remove(diff.ChannelID);
          }
          if (diff.Timestamp > lastBurst.Timestamp)
          {
            simultaneous.Add(current);
          }
        }
      }
    }

    private static void HandleMissingActivity(List<ChannelBurstActivity> simultaneous, BurstDifferential diff)
    {
      ChannelBurstActivity existingActivityTick = simultaneous.FirstOrDefault(x => x.Timestamp == diff.Timestamp);
      if (existingActivityTick == null) // Because the differentials are sorted by timestamp not channel activity tick sequence can be wrong. The differentials may be sorted alphabetically by channel ID. In rare cases channel ID with lower alphabetical order can be started before the current channel activity tick.
      {
        InsertMissingActivity(simultaneous, diff);
        return;
      }
      // Only edges that actually change the channel set at that tick are applied. A repeated start
      // or an end for a channel that is not active is ignored.
      if (diff.Differential > 0 && !existingActivityTick.BurstingChannels.Contains(diff.ChannelID) || diff.Differential < 0 && existingActivityTick.BurstingChannels.Contains(diff.ChannelID))
      {
        int index = simultaneous.IndexOf(existingActivityTick);

        if (diff.Differential > 0)
        {
          existingActivityTick.BurstingChannels.Add(diff.ChannelID);
          // The change is carried into every later tick, because all later sets were built on the
          // old state.
          for (int i = index + 1; i < simultaneous.Count; i++)
          {
            simultaneous[i].BurstingChannels.Add(diff.ChannelID);
          }
        }
        else
        {
          existingActivityTick.BurstingChannels.Remove(diff.ChannelID);
          for (int i = index + 1; i < simultaneous.Count; i++)
          {
            simultaneous[i].BurstingChannels.Remove(diff.ChannelID);
          }
        }
      }
    }

    private static void InsertMissingActivity(List<ChannelBurstActivity> simultaneous, BurstDifferential diff)
    {
      // The zero tick at time 0 keeps index at 0 or above for positive timestamps.
      int index = simultaneous.FindLastIndex(x => x.Timestamp < diff.Timestamp);
      HashSet<int> newBurstSet = new HashSet<int>(simultaneous[index].BurstingChannels);
      if (diff.Differential > 0)
      {
        newBurstSet.Add(diff.ChannelID);
        simultaneous.Insert(index + 1, new ChannelBurstActivity(diff.Timestamp, newBurstSet));
        for (int i = index + 2; i < simultaneous.Count; i++)
        {
          simultaneous[i].BurstingChannels.Add(diff.ChannelID);
        }
      }
      else
      {
        newBurstSet.Remove(diff.ChannelID);
        simultaneous.Insert(index + 1, new ChannelBurstActivity(diff.Timestamp, newBurstSet));
        for (int i = index + 2; i < simultaneous.Count; i++)
        {
          simultaneous[i].BurstingChannels.Remove(diff.ChannelID);
        }
      }
    }

    private static List<ChannelBurstActivity> MergeToSimultaneousBursts(List<ChannelBurstActivity> currentActivity, IEnumerable<BurstWithId> bursts)
    {
      var simultaneous = new List<ChannelBurstActivity>();
      var differentials = GetBurstDifferentials(bursts).OrderBy(x => x.Timestamp).ToList();

      simultaneous.Add(new ChannelBurstActivity(0, new HashSet<int>()));
      simultaneous.AddRange(currentActivity);

      GetSimultaneousFromDifferentials(differentials, simultaneous);

      return simultaneous;
    }

    private static List<BurstDifferential> GetBurstDifferentials(IEnumerable<BurstWithId> bursts)
    {
      var differentials = new List<BurstDifferential>();
      foreach (BurstWithId burst in bursts)
      {
        differentials.Add(BurstDifferential.FromBurstStart(burst));
        // An unfinished burst gives only a start edge, so its channel stays active until a later
        // call brings the end edge.
        if (burst.Finished)
        {
          differentials.Add(BurstDifferential.FromBurstEnd(burst));
        }
      }
      return differentials.OrderBy(x => x.Timestamp).ToList();
    }

    private static double Void(double y1, double y2, double yMin)
    {
      // Example: peaks of 8 and 2 with a valley of 1 give 1 - 1/4 = 0.75. A valley of zero gives
      // 1. Zero peaks divide by zero and give NaN or infinity.
      return 1 - yMin / Math.Sqrt(y1 * y2);
    }

    /// <summary>
    /// Set the current timestamp of the recording. This itself does not have an influence on the network burst detection algorithm. When this method is used like <see cref="AddBursts(Dictionary{int, List{Burst}})"/> without a burst it may outputs completed network bursts.
    /// </summary>
    /// <param name="timeStamp">Assumed current timestamp.</param>
    /// <returns>Network bursts that are complete assuming the given timestamp is the current timestamp of the recording.</returns>
    public List<NetworkBurst> SetCurrentTimestamp(long timeStamp)
    {
      var split = SplitOffActivityBeforeMinBurstDuration(PendingActivity, timeStamp);
      return ProcessAnalyzeableAndPendingBursts(split, PendingActivity);
    }
  }
}
