/*
 * Unknown is value 0, so an unset graphics API reads as Unknown.
 */
namespace FrameGenManagerNext.Domain.Library;

public enum GraphicsApi
{
    Unknown,
    Direct3D9,
    Direct3D10,
    Direct3D11,
    Direct3D12,
    OpenGL,
    Vulkan
}
