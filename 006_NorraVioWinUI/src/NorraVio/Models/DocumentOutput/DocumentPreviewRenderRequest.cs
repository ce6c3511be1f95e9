/*
 * Destination width and height to render a preview page at; uint rules out negative sizes.
 */
namespace NorraVio.Models.DocumentOutput;

public sealed record DocumentPreviewRenderRequest(uint DestinationWidth, uint DestinationHeight);
