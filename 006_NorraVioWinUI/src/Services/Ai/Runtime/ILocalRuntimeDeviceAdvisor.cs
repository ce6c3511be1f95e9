/*
 * Recommends WhisperCpp CLI probe variants for a request, records device health and backend facts,
 * returns the health records, and classifies a device from its id, name and backend kind.
 */
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public interface ILocalRuntimeDeviceAdvisor
{
    IReadOnlyList<LocalRuntimeProbeVariant> RecommendWhisperCppCliVariants(LocalRuntimeDeviceRecommendationRequest request);

    void RecordHealth(LocalRuntimeDeviceHealthRecord record);

    void RecordBackendFact(LocalRuntimeBackendFact fact);

    IReadOnlyList<LocalRuntimeDeviceHealthRecord> GetHealthRecords();

    LocalRuntimeDeviceCandidate ClassifyDevice(string deviceId, string deviceName, string backendKind);
}
