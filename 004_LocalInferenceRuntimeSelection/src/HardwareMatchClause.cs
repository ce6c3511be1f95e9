/*
 * Immutable records: a clause holds a specificity number, optional notes and
 * field/operator/JSON-value predicates.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace LocalInference.RuntimeSelection;

public sealed record HardwareMatchPredicate(string Field, string Op, JsonElement Value);

public sealed record HardwareMatchClause(int Specificity, IReadOnlyList<HardwareMatchPredicate> All, string? Notes = null);
