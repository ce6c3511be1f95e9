/*
 * Captures a material part's identifier, kind, title, content and sort order in an immutable
 * record, and rebuilds a new MaterialPart from those values on demand.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services;
using NorraVio.Models;
using HostDispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;
using HostDispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;
using HostDispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using NorraVio.WinUI.Services.Ai;
using System.Runtime.CompilerServices;
using NorraVio.Security.Entitlements;
using NorraVio.WinUI.Controls;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Models.Ai.Validation;
using NorraVio.WinUI.Services.Materials;
using NorraVio.Domain;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class MaterialViewModel : ViewModelBase
{
	/// <summary>
	/// Positional record properties are init-only and compare by value, so two snapshots with the
	/// same five values count as equal.
	/// </summary>
	private sealed record MaterialDraftPartSnapshot(
		string Id,
		string PartKind,
		string Title,
		string Content,
		int SortOrder)
	{
		/// <summary>
		/// Copies the five values field by field.
		/// </summary>
		public static MaterialDraftPartSnapshot FromMaterialPart(MaterialPart part) =>
			new(part.Id, part.PartKind, part.Title, part.Content, part.SortOrder);

		/// <summary>
		/// Returns a new MaterialPart on each call, so changing the returned object leaves this
		/// snapshot unchanged.
		/// </summary>
		public MaterialPart ToMaterialPart() =>
			new()
			{
				Id = Id,
				PartKind = PartKind,
				Title = Title,
				Content = Content,
				SortOrder = SortOrder
			};
	}
}
