/*
 * Computes a raised-cosine impulse response: the sinc of t/T times a cosine taper set by the
 * roll-off beta.
 */
using System;
using SwissRailwayClock.Common;

namespace SwissRailwayClock
{
  public static class Util
  {
    /// <summary>
    /// Raised-cosine low pass impulse response
    /// </summary>
    public static double ImpulseResponse(double t, double T, double beta)
    {
      double tT = t / T;
      double pi = Math.PI;
      // At t = 0 the sinc takes its limit 1, and where the taper's denominator is zero the taper
      // takes its limit pi/4.
      double hc = tT == 0 ? 1 : Math.Sin(pi * tT) / (pi * tT);
      // With beta 0 the taper is 1, so t/T = 0.5 gives about 0.637.
      double d = 1 - 4 * Math.Pow(beta * tT, 2);
      double omega = d == 0 ? pi / 4 : Math.Cos(pi * beta * tT) / d;
      return hc * omega; 
    }
  }
}
