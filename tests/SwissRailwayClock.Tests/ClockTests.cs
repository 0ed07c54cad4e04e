/*
 * These tests drive the clock renderer directly, by calling OnRendering on a view model without
 * WPF, and then read the hand angles from the view model. Every view model needs the
 * application-wide container, which the first use of Composition.Container sets up once for the
 * whole run. The tests that depend on the time first wait with AwayFromMinuteEnd, so that the
 * readings taken around a frame fall in the same minute. Several tests write a hand angle by hand
 * and then check whether the next frame overwrites it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Threading;
using SwissRailwayClock.Common;
using Xunit;

namespace SwissRailwayClock.Tests
{
    public class ClockTests
    {
        static SolnedexClockViewModel NewViewModel()
        {
            // Reading Composition.Container runs its static initializer, so CompositionHost is
            // initialized before the constructor composes.
            Assert.NotNull(Composition.Container);
            return new SolnedexClockViewModel();
        }

        /// <summary>
        /// Waits until the next two seconds hold no change of minute and no second 59, in which the
        /// renderer holds still.
        /// </summary>
        static void AwayFromMinuteEnd()
        {
            // This polls every 200 ms. For example, at 12:00:58.3 it sleeps until 12:01:00.1 or
            // so, which leaves about 57 seconds of the same minute.
            while (DateTime.Now.Second >= 57)
            {
                Thread.Sleep(200);
            }
        }

        [Fact]
        public void HandsShowTheTimeOvershootingFirst()
        {
            AwayFromMinuteEnd();
            SolnedexClockViewModel clock = NewViewModel();
            DateTime before = DateTime.Now;
            clock.Renderer.OnRendering(clock);
            DateTime after = DateTime.Now;

            // For example, at 10:25 the minute hand is expected at 150 degrees and the hour hand
            // at 10 * 30 + 12.5 = 312.5 degrees.
            double minute = before.Minute * 6;
            double hour = before.Hour % 12 * 30 + before.Minute / 2.0;
            // On the first frame, each hand is expected to stand strictly less than one degree
            // past its exact angle. The next frame must put it exactly on that angle.
            Assert.True(clock.MinuteHandAngle > minute && clock.MinuteHandAngle < minute + 1, "minute " + clock.MinuteHandAngle);
            Assert.True(clock.HourHandAngle > hour && clock.HourHandAngle < hour + 1, "hour " + clock.HourHandAngle);
            // The second angle must lie between the angles for the times read just before and just
            // after the frame, with a margin for floating-point rounding.
            Assert.InRange(clock.SecondHandAngle, SecondAngle(before) - 1e-9, SecondAngle(after) + 1e-9);

            clock.Renderer.OnRendering(clock);
            Assert.Equal(minute, clock.MinuteHandAngle);
            Assert.Equal(hour, clock.HourHandAngle);
        }

        static double SecondAngle(DateTime t)
        {
            // The seconds, with their fraction, are spread over 360 degrees in 59 seconds. For
            // example, 29.5 s gives 180 degrees.
            return (t.Second + t.Millisecond / 1000.0) * 360 / 59;
        }

        [Fact]
        public void PropertyChangedTellsTheBindings()
        {
            AwayFromMinuteEnd();
            SolnedexClockViewModel clock = NewViewModel();
            List<string> changed = new List<string>();
            clock.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            clock.Renderer.OnRendering(clock);
            clock.TopText = "TOP";
            clock.TopText = "TOP";
            // The frame is expected to raise the three hand angles in this order. The repeated
            // equal TopText raises nothing, and the Renderer change happened before the handler
            // was attached.
            Assert.Equal(new[] { "SecondHandAngle", "MinuteHandAngle", "HourHandAngle", "TopText" }, changed);
        }

        [Fact]
        public void EachViewModelHasItsOwnRenderer()
        {
            Assert.NotSame(NewViewModel().Renderer, NewViewModel().Renderer);
        }

        [Fact]
        public void ResetSetsTheHandsAfresh()
        {
            AwayFromMinuteEnd();
            SolnedexClockViewModel clock = NewViewModel();
            clock.Renderer.OnRendering(clock);
            clock.Renderer.OnRendering(clock);
            // Within the same minute, the third frame is expected to leave this hand-written
            // minute angle alone, until Reset makes the next frame set it again.
            clock.MinuteHandAngle = -1;
            clock.Renderer.OnRendering(clock);
            Assert.Equal(-1, clock.MinuteHandAngle);

            clock.Renderer.Reset();
            clock.Renderer.OnRendering(clock);
            Assert.True(clock.MinuteHandAngle >= 0);
        }

        [Fact]
        public void FramesAboveTheFrameRateAreDropped()
        {
            AwayFromMinuteEnd();
            SolnedexClockViewModel clock = NewViewModel();
            // At a frame rate of 1, the third quick frame is expected to be skipped, so the
            // hand-written second angle survives.
            clock.FrameRate = 1;
            clock.Renderer.OnRendering(clock);
            clock.Renderer.OnRendering(clock);
            clock.SecondHandAngle = -1;
            clock.Renderer.OnRendering(clock);
            Assert.Equal(-1, clock.SecondHandAngle);
        }

        [Fact]
        public void SecondInitializeThrowsAndKeepsTheFirstContainer()
        {
            Assert.NotNull(Composition.Container);
            TypeCatalog other = new TypeCatalog();
            // The container set by Composition is already in place, so a second Initialize must
            // throw with the message from Strings.
            InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => CompositionHost.Initialize(other));
            Assert.Contains("already set", e.Message);
            // The catalog stays the caller's: it was not disposed.
            Assert.Empty(other.Parts.ToList());
            // The first container still composes new view models.
            Assert.NotNull(new SolnedexClockViewModel().Renderer);
        }
    }
}
