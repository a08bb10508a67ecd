/*
 * Holds one spike's timestamp, unit, waveform cutout and surrounding intervals; Copy overwrites
 * every field from another spike and gives this one its own cutout array.
 */
using Branelor.MathTools.PeakDetection;
using System;

namespace Branelor.NeuroTools
{
  public class Spike
  {
    public long Timestamp { get; set; }
    public int UnitID { get; set; }
    public int[] Cutout { get; set; }
    public long PreInterval { get; set; }
    public long PostInterval { get; set; }

    public void Copy(Spike source)
    {
      this.Timestamp = source.Timestamp;
      this.UnitID = source.UnitID;
      this.PreInterval = source.PreInterval;
      this.PostInterval = source.PostInterval;
      // A fresh array keeps later edits to the source cutout from showing here; a null source
      // cutout throws.
      this.Cutout = new int[source.Cutout.Length];
      Array.Copy(source.Cutout, this.Cutout, source.Cutout.Length);
    }
  }
}
