/*
 * Decides whether a context item's processing state may move from one value to another.
 */
using NorraVio.WinUI.Models;
namespace NorraVio.Domain.Context;
/// <summary>
/// A same-state move is always allowed. Failed can be entered only from Processing, so Unprocessed
/// and Processed cannot go straight to Failed. Any value outside the four listed states returns
/// false.
/// </summary>
public static class ContextProcessingStateRules{public static bool CanTransition(ContextProcessingState source,ContextProcessingState target)=>source==target||source switch{ContextProcessingState.Unprocessed=>target is ContextProcessingState.Processing or ContextProcessingState.Processed,ContextProcessingState.Processing=>target is ContextProcessingState.Unprocessed or ContextProcessingState.Processed or ContextProcessingState.Failed,ContextProcessingState.Processed=>target is ContextProcessingState.Unprocessed or ContextProcessingState.Processing,ContextProcessingState.Failed=>target is ContextProcessingState.Unprocessed or ContextProcessingState.Processing or ContextProcessingState.Processed,_=>false};}
