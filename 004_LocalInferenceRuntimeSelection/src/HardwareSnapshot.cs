/*
 * Immutable record bundling schema version, id, capture time, host details and compute devices.
 */
using System;
using System.Collections.Generic;

namespace LocalInference.RuntimeSelection;

public sealed record HardwareSnapshot(
    int SchemaVersion,
    string SnapshotId,
    DateTimeOffset CapturedAt,
    HostSnapshot Host,
    IReadOnlyList<ComputeDeviceSnapshot> Devices);
