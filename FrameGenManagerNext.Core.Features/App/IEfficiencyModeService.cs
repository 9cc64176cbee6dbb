/*
 * Takes a background flag and returns a boolean outcome for the switch.
 */
namespace FrameGenManagerNext.Core.Features.App;

public interface IEfficiencyModeService
{
    bool SetBackground(bool background);
}
