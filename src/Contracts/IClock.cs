/*
 * Exposes the view model through which a clock is driven.
 */
namespace SwissRailwayClock.Contracts {
    public interface IClock {
        IClockViewModel ClockViewModel { get; set; }
    }
}
