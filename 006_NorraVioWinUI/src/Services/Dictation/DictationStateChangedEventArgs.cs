/*
 * Event data carrying a DictationState value fixed at construction.
 */
using System;

namespace NorraVio.WinUI.Services.Dictation;

public sealed class DictationStateChangedEventArgs(DictationState state) : EventArgs
{
    public DictationState State { get; } = state;
}
