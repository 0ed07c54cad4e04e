/*
 * Observable clock state: display options, frame rate, top and bottom captions, the three hand
 * angles, and the renderer that draws them.
 */
using System;
using System.ComponentModel;

namespace SwissRailwayClock.Contracts {
    public interface IClockViewModel : INotifyPropertyChanged {
        bool Sound { get; set; }
        bool Clock3D { get; set; }
        UInt16 FrameRate { get; set; }
        string TopText { get; set; }
        string BottomText { get; set; }
        double SecondHandAngle { get; set; }
        double MinuteHandAngle { get; set; }
        double HourHandAngle { get; set; }
        IClockRenderer Renderer { get; set; }
    }
}
