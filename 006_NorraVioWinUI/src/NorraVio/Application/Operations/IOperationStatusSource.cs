/*
 * Read-only view of the current operation snapshot, which is never null here, plus its change
 * event.
 */
using System;

namespace NorraVio.Application.Operations;

public interface IOperationStatusSource
{
    OperationStatusSnapshot CurrentOperation { get; }
    event EventHandler<OperationStatusSnapshot>? OperationStatusChanged;
}
