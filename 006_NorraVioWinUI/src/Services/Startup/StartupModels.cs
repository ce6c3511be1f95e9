/*
 * Beta evidence types: the dimension a piece of evidence covers, its result, a store that reads
 * and writes one observation, and a clock for local time.
 */
using System.Text.Json;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public enum EvidenceDimension
{
    Code = 0,
    Automated,
    ManualUI,
    RealDevice,
    SecurityPrivacy,
    Distribution,
    ActivationActiveLoopback,
    VerificationActivation,
    ChannelProof
}

public enum EvidenceResult
{
    Pass = 0,
    Fail,
    Blocked,
    NotRun
}

public interface IBetaObservationStore
{
    BetaObservation Read();
    void Write(BetaObservation observation);
}

public interface IBetaClock
{
    DateTimeOffset LocalNow { get; }
}
