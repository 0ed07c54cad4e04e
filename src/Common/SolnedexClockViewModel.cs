/*
 * The clock face's state that SolnedexClockControl binds to. Each property raises PropertyChanged
 * when its value changes. The renderer comes from the application-wide container that
 * CompositionHost holds, a new one for each view model, since a renderer keeps per-face state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using SwissRailwayClock.Contracts;

namespace SwissRailwayClock.Common
{
    public class SolnedexClockViewModel : IClockViewModel
    {
        /// <summary>
        /// In this class these fields are written only through Set, so every change made through a
        /// property raises PropertyChanged.
        /// </summary>
        bool sound, clock3D;
        /// <summary>
        /// FrameRate starts at 20 until a binding or a caller sets it; the tests expect the
        /// renderer to skip frames that come faster than this.
        /// </summary>
        UInt16 frameRate = 20;
        string topText, bottomText;
        double secondHandAngle, minuteHandAngle, hourHandAngle;
        IClockRenderer renderer;

        public event PropertyChangedEventHandler PropertyChanged;

        public SolnedexClockViewModel()
        {
            // This fills Renderer from the container, so CompositionHost must be initialized
            // before any view model is built. If the container holds no export under the contract
            // name, the call throws.
            CompositionHost._container.SatisfyImportsOnce(this);
        }

        public bool Sound { get { return sound; } set { Set(ref sound, value, "Sound"); } }
        public bool Clock3D { get { return clock3D; } set { Set(ref clock3D, value, "Clock3D"); } }
        public UInt16 FrameRate { get { return frameRate; } set { Set(ref frameRate, value, "FrameRate"); } }
        public string TopText { get { return topText; } set { Set(ref topText, value, "TopText"); } }
        public string BottomText { get { return bottomText; } set { Set(ref bottomText, value, "BottomText"); } }
        public double SecondHandAngle { get { return secondHandAngle; } set { Set(ref secondHandAngle, value, "SecondHandAngle"); } }
        public double MinuteHandAngle { get { return minuteHandAngle; } set { Set(ref minuteHandAngle, value, "MinuteHandAngle"); } }
        public double HourHandAngle { get { return hourHandAngle; } set { Set(ref hourHandAngle, value, "HourHandAngle"); } }

        /// <summary>
        /// SatisfyImportsOnce assigns the renderer through this setter, so Set raises a Renderer
        /// change before any handler can be attached.
        /// </summary>
        [Import("SolnedexClockRenderer", RequiredCreationPolicy = CreationPolicy.NonShared)]
        public IClockRenderer Renderer { get { return renderer; } set { Set(ref renderer, value, "Renderer"); } }

        /// <summary>
        /// Set stores the value and raises the event only when the default comparer finds the old
        /// and new values unequal. For example, setting TopText to "TOP" twice raises one event.
        /// Double NaN compares equal to itself, so setting NaN again raises nothing.
        /// </summary>
        private void Set<T>(ref T field, T value, string name)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            // The handler is copied to a local first, so a handler removed on another thread
            // between the check and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }
    }
}
