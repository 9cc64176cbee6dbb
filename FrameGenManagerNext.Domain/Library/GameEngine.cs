/*
 * Unknown is value 0, so an unset engine reads as Unknown.
 */
namespace FrameGenManagerNext.Domain.Library;

public enum GameEngine
{
    Unknown,
    ReEngine,
    MtFramework
}
