namespace NorraVio.Models;

/// <summary>
/// Image-token and batch settings handed to a vision model. A preset fixes all four numbers for a
/// detail level; Normalize keeps them positive, keeps the maximum at or above the minimum, and
/// keeps the micro-batch no larger than the batch.
/// </summary>
public sealed class VisionRuntimeOptions
{
    public VisionDetailLevel DetailLevel { get; set; } = VisionDetailLevel.Standard;
    public int ImageMinTokens { get; set; } = 560;
    public int ImageMaxTokens { get; set; } = 560;
    public int BatchSize { get; set; } = 1024;
    public int UBatchSize { get; set; } = 1024;
    public bool IsUserOverrideEnabled { get; set; }

    public static VisionRuntimeOptions ForPreset(VisionDetailLevel detailLevel)
    {
        var (minTokens, maxTokens, batch) = detailLevel switch
        {
            VisionDetailLevel.Fast => (256, 256, 512),
            VisionDetailLevel.BalancedImages => (560, 1120, 2048),
            VisionDetailLevel.AccurateText or VisionDetailLevel.FineOcr => (1120, 2240, 4096),
            _ => (560, 560, 1024)
        };
        return new VisionRuntimeOptions
        {
            DetailLevel = detailLevel,
            ImageMinTokens = minTokens,
            ImageMaxTokens = maxTokens,
            BatchSize = batch,
            UBatchSize = batch
        };
    }

    public VisionRuntimeOptions Normalize()
    {
        ImageMinTokens = Math.Max(1, ImageMinTokens);
        ImageMaxTokens = Math.Max(ImageMinTokens, ImageMaxTokens);
        BatchSize = Math.Max(1, BatchSize);
        UBatchSize = Math.Clamp(UBatchSize, 1, BatchSize);
        return this;
    }
}
