using System.Collections.Generic;
using LocalInference.RuntimeSelection;

namespace NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;

/// <summary>Domain-bearing shadow run retained only for diagnostics/export; no timestamp or install metadata.</summary>
public sealed record RuntimeSelectionShadowRun(
    RuntimeSelectionMode Mode,
    HardwareSnapshot Hardware,
    HardwareCapabilityMatchResult Capabilities,
    SelectionResult Result,
    RuntimeSelectionShadowComparison Comparison,
    PolicyVersions PolicyVersions,
    IReadOnlyList<RuntimeDeviceEvidence> DeviceMappings);
