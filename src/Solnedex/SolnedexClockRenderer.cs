/*
 * Drives the clock view model's hands from the system time and is exported through MEF as an
 * IClockRenderer under the contract name "SolnedexClockRenderer". OnRendering is meant to be
 * called every frame and throttles itself to the view model's FrameRate. The second hand sweeps a
 * full circle in 59 seconds and holds during second 59. The minute and hour hands change only when
 * the minute or hour changes, and they do so over two frames: first a slightly overshot angle,
 * then the exact angle. Reset restores the initial state so that the next call starts afresh.
 */
using System;
using System.ComponentModel.Composition;
using SwissRailwayClock.Contracts;
using SwissRailwayClock.Properties;
using System.Media;
using System.Diagnostics;

namespace SwissRailwayClock.Solnedex
{
    [Export("SolnedexClockRenderer", typeof(IClockRenderer))]
    public class SolnedexClockRenderer : IClockRenderer
    {
        SoundPlayer soundPlayer;
        /// <summary>
        /// About 6.1017 degrees per second, so the second hand reaches 360 degrees at 59.0 s.
        /// </summary>
        const double MilliSecsFactor = 360 / 59.0;

        public SolnedexClockRenderer()
        {
            soundPlayer = new SoundPlayer(Resources.TickTockClock);
        }         

        double elapsed;
        double minuteHandAngle = -1;
        double hourHandAngle = 0;
        double minuteFactor = 0;
        double hourFactor = 0;
        /// <summary>
        /// -1 matches no real minute or hour, so the first frame always sets the hands.
        /// </summary>
        int minute = -1;
        int hour = -1;
        /// <summary>
        /// Keeps the tick from sounding when the hands are first set after construction or Reset.
        /// </summary>
        bool firstTick = true;
        Stopwatch _stopwatch = new Stopwatch();
        long _frameCounter = 0;
        long _animCounter = 0;
        public void Reset()
        {
            minuteHandAngle = -1;
            hourHandAngle = 0;
            minuteFactor = 0;
            hourFactor = 0;
            minute = -1;
            hour = -1;
            firstTick = true;

            _frameCounter = 0;
            _animCounter = 0;
            // The stopwatch is stopped and zeroed here, and the next OnRendering call starts it
            // again on its first frame.
            _stopwatch.Stop();
            _stopwatch.Reset();
        }

        public void OnRendering(IClockViewModel clockViewModel)
        {
            if (clockViewModel == null) return;

            this._frameCounter++;

            if (_frameCounter == 1) this._stopwatch.Start();
            this.elapsed = this._stopwatch.Elapsed.TotalSeconds;
            long fpsAnim = (long)(_animCounter / (elapsed < 1 ? 1 : elapsed));

            // Frames are dropped while the average rate of animated frames is above FrameRate.
            if (fpsAnim > clockViewModel.FrameRate) return;
            _animCounter++;

            DateTime dt = DateTime.Now;

            // During second 59 nothing is updated, so the second hand rests near the top and any
            // pending minute change waits.
            if (dt.Second != 59)
            {
                //milliseconds have a resolution in Hundred-milliseconds, there is no point in applying animation over 59s.
                clockViewModel.SecondHandAngle = (dt.Second + dt.Millisecond / 1000.0) * MilliSecsFactor;

                // A value other than -1 is the exact angle left by the previous frame's overshoot,
                // and it is applied now.
                if (minuteHandAngle != -1)
                {
                    clockViewModel.MinuteHandAngle = minuteHandAngle;
                    clockViewModel.HourHandAngle = hourHandAngle;
                    minuteHandAngle = -1;
                    hourHandAngle = 0;
                }
                else
                {
                    if (minute != dt.Minute || hour != dt.Hour)
                    {
                        minute = dt.Minute;
                        hour = dt.Hour;

                        // The minute hand moves 6 degrees per minute, and the hour hand 30 degrees
                        // per hour plus 0.5 per minute; for example, 14:20 gives 120 and 70.
                        minuteHandAngle = dt.Minute * 6;
                        hourHandAngle = (dt.Hour % 12) * 30 + ((dt.Minute * 30) / 60.0);
                        // cos(90 - angle) equals sin(angle), which is 0 at 12 and 6, +1 at 3 and
                        // -1 at 9. For example, at 120 degrees the factor is 0.866, so the minute
                        // hand is shown at about 120.72.
                        minuteFactor = Math.Cos(((-minuteHandAngle + 90) * Math.PI) / 180.0);
                        hourFactor = Math.Cos(((-hourHandAngle + 90) * Math.PI) / 180.0);

                        clockViewModel.MinuteHandAngle = minuteHandAngle + 0.5 + (0.25 * minuteFactor);
                        clockViewModel.HourHandAngle = hourHandAngle + 0.1 + (0.05 * hourFactor);

                        // The tick plays only if the view model's Sound setting is on.
                        if (!firstTick && clockViewModel.Sound)
                        {
                            soundPlayer.Play();
                        }
                        firstTick = false;
                    }
                }
            }
        }
    }
}
