namespace FentaTec.Rendering.Vulkan.Queues;

/// <summary>One queue of the device: its family, and its index within that family.</summary>
internal readonly record struct VulkanQueueSlot(uint Family, uint Index);

/// <summary>
/// The queues the logical device is created with, by role: one that draws and one that presents.
/// The selector fills it from the physical device's queue families; the device asks it how many
/// queues each family needs, and which queue to fetch for each role.
/// </summary>
internal sealed class VulkanQueuePlan
{
    public VulkanQueuePlan(VulkanQueueSlot graphics, VulkanQueueSlot present)
    {
        Graphics = graphics;
        Present = present;

        // Each family needs as many queues as its highest index in use, plus one: a role on
        // queue 0 of a family needs one queue, and two roles on one queue still need just one.
        Dictionary<uint, uint> counts = [];
        foreach (VulkanQueueSlot slot in (ReadOnlySpan<VulkanQueueSlot>)[graphics, present])
        {
            counts[slot.Family] = Math.Max(counts.GetValueOrDefault(slot.Family), slot.Index + 1);
        }

        QueueCounts = counts;
    }

    /// <summary>The queue that takes drawing, compute and transfer work.</summary>
    public VulkanQueueSlot Graphics { get; }

    /// <summary>The queue that presents to the surface.</summary>
    public VulkanQueueSlot Present { get; }

    /// <summary>
    /// True when one family both draws and presents, so swapchain images need no sharing between
    /// families.
    /// </summary>
    public bool GraphicsAndPresentUnified => Graphics.Family == Present.Family;

    /// <summary>How many queues to create in each family the plan uses.</summary>
    public IReadOnlyDictionary<uint, uint> QueueCounts { get; }
}
