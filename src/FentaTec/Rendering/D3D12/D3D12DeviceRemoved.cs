using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Silk.NET.Direct3D12;
using Silk.NET.DXGI;
using FentaTec.Core.Diagnostics;

namespace FentaTec.Rendering.D3D12;

/// <summary>
/// Reports a logical device's loss with whatever the runtime can say of it.
///
/// The report always carries the removal reason. Where the device answers the
/// DRED query, it adds the command lists whose breadcrumbs the GPU had not
/// finished, and on a page fault its address with the allocations living and
/// recently freed near it. Where the query fails, the report is the reason
/// alone. Nothing is thrown.
/// </summary>
internal static class D3D12DeviceRemoved
{
    /// <summary>The category the report is logged under.</summary>
    private const string LogCategory = "D3D12";

    public unsafe static void Report(ID3D12Device10* device, IFentaTecLogger logger, int reason)
    {
        var message = new StringBuilder($"Device removed (0x{reason:X8}).");
        ID3D12DeviceRemovedExtendedData1* dred = null;
        var iid = ID3D12DeviceRemovedExtendedData1.Guid;
        // A failed query or a null pointer both mean no DRED, and the reason is still logged
        // before returning.
        if ((*device).QueryInterface(&iid, (void**)&dred) < 0 || (nint)dred == 0)
        {
            logger.Error(LogCategory, message.Append(" DRED is not available.").ToString());
            return;
        }

        // The finally block releases the DRED interface even if reading the output throws,
        // although the report itself is skipped in that case.
        try
        {
            // Breadcrumbs: per command list, the last marker the GPU had
            // finished and the operation that came next.
            DredAutoBreadcrumbsOutput1 breadcrumbs = default;
            if ((*dred).GetAutoBreadcrumbsOutput1(&breadcrumbs) >= 0)
            {
                for (var node = breadcrumbs.PHeadAutoBreadcrumbNode; (nint)node != 0; node = node->PNext)
                {
                    // A null counter is treated as zero completed markers, so the list counts as
                    // unfinished from its first operation.
                    var completed = (nint)node->PLastBreadcrumbValue == 0 ? 0u : *node->PLastBreadcrumbValue;
                    // Lists whose completed count reached the breadcrumb count finished on the GPU
                    // and are left out.
                    if (completed >= node->BreadcrumbCount)
                    {
                        continue;
                    }

                    // A list with no debug name prints as "?".
                    var name = (nint)node->PCommandListDebugNameW == 0 ? "?" : new string(node->PCommandListDebugNameW);
                    message.Append(CultureInfo.InvariantCulture, $" Unfinished: '{name}' at {completed} of {node->BreadcrumbCount}");
                    // This check guards indexing the command history at completed, which must stay
                    // below BreadcrumbCount.
                    if (completed < node->BreadcrumbCount)
                    {
                        message.Append(CultureInfo.InvariantCulture, $", next {node->PCommandHistory[completed]}");
                    }

                    message.Append('.');
                }
            }

            // Page fault: the fault's address and the allocations living and
            // freed near it.
            DredPageFaultOutput1 faults = default;
            // A zero fault address is taken to mean no page fault occurred, so the allocation
            // lists are printed only after a real fault.
            if ((*dred).GetPageFaultAllocationOutput1(&faults) >= 0 && faults.PageFaultVA != 0)
            {
                message.Append(CultureInfo.InvariantCulture, $" Page fault at 0x{faults.PageFaultVA:X}.");
                for (var node = faults.PHeadExistingAllocationNode; (nint)node != 0; node = node->PNext)
                {
                    message.Append(CultureInfo.InvariantCulture, $" Live nearby: {Name(node)}.");
                }

                for (var node = faults.PHeadRecentFreedAllocationNode; (nint)node != 0; node = node->PNext)
                {
                    message.Append(CultureInfo.InvariantCulture, $" Freed recently: {Name(node)}.");
                }
            }
        }
        finally
        {
            (*dred).Release();
        }

        logger.Error(LogCategory, message.ToString());
    }

    private unsafe static string Name(DredAllocationNode1* node)
    {
        if ((nint)node->ObjectNameW != 0)
        {
            return new string(node->ObjectNameW);
        }

        // The wide name wins over the ANSI one, and a name missing in both forms prints as "?".
        return (nint)node->ObjectNameA == 0 ? "?" : Marshal.PtrToStringAnsi((nint)node->ObjectNameA) ?? "?";
    }
}
