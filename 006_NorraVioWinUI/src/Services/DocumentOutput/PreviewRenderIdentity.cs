namespace NorraVio.WinUI.Services.DocumentOutput;

/// <summary>Render identity for transcript preview pages.</summary>
public static class PreviewRenderIdentity
{
    /// <summary>Deterministic render key: snapshot + page + bitmap size.</summary>
    public static string Create(string snapshotId, int page, uint width, uint height) =>
        $"{snapshotId}|{page}|{width}|{height}";
}
