/*
 * Converts Vulkan Result codes into GraphicsDeviceException. Ok accepts only Success. Allow also
 * lets through the codes the caller lists and returns the code, so the caller can branch on it.
 */
using Silk.NET.Vulkan;

namespace FentaTec.Rendering.Vulkan.Interop;

internal static class VkCheck
{
    public static void Ok(Result result, string operation)
    {
        if (result != Result.Success)
        {
            throw new GraphicsDeviceException($"{operation} failed: {result}.");
        }
    }

    public static Result Allow(Result result, string operation, params ReadOnlySpan<Result> tolerated)
    {
        if (result == Result.Success)
        {
            return result;
        }

        // With an empty tolerated list, Allow behaves like Ok except that it returns Success.
        foreach (Result allowed in tolerated)
        {
            if (result == allowed)
            {
                return result;
            }
        }

        throw new GraphicsDeviceException($"{operation} failed: {result}.");
    }
}
