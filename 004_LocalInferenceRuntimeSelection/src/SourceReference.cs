/*
 * Immutable record where only SourceId is required; every other locator, timestamp and note
 * defaults to null.
 */
using System;

namespace LocalInference.RuntimeSelection;

public sealed record SourceReference(string SourceId, string? Kind = null, Uri? Uri = null, string? Repository = null, string? Commit = null, string? Ref = null, string? Path = null, DateTimeOffset? RetrievedAt = null, string? Note = null);
