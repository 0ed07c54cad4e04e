/*
 * Draws a clock frame from view model state and can be reset.
 */
namespace SwissRailwayClock.Contracts {
    public interface IClockRenderer {
        void OnRendering(IClockViewModel clockViewModel);
        void Reset();
    }
}
