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
using NorraVio.WinUI.Services.Ai.Repair;
using NorraVio.WinUI.Services.Ai.Retries;
using NorraVio.WinUI.Services.Ai.Transport;
using NorraVio.Security.Entitlements;
using NorraVio.WinUI.Controls;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Models.Ai.Transport;
using NorraVio.WinUI.Models.Ai.Validation;
using NorraVio.WinUI.Services.Entitlements;
using NorraVio.WinUI.Services.Ai.Pipeline;
using NorraVio.WinUI.Services.Ai.GapFill;
using NorraVio.WinUI.Services.Materials;
using NorraVio.Domain;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class MaterialViewModel : ViewModelBase
{
	/// <summary>
	/// Positional record, so two snapshots compare equal only when every field matches. Parts is a
	/// List, which compares by reference and can still be mutated after capture, so the snapshot is
	/// not deeply immutable.
	/// </summary>
	private sealed record MaterialDraftSnapshot(
		string Title,
		string Topic,
		string IdeasText,
		string ItemsText,
		string GeneratedDraft,
		List<MaterialDraftPartSnapshot> Parts,
		string MaterialIdeasText,
		string WizardSessionId,
		string MustHaveText,
		string MustNotHaveText,
		string LearningObjective,
		int NumberOfItems,
		int? SecondaryNumberOfItems,
		string GrammarFocus,
		string TaskMode,
		string Length,
		string Difficulty,
		string Tone,
		string DifferentiationLevel,
		string OutputFormat,
		string FocusOutputMode,
		bool ProduceDidacticRemarks,
		string YourLanguage,
		string StudentLanguage,
		string TargetLanguage,
		double? PointsPerAnswer,
		string LiveWizardId,
		string RegistryMicroWizardId,
		string IntendedSkeletonId,
		string SourceMaterialId,
		bool OpenAsCopy);

	/// <summary>
	/// Flat copy of a stored part's identity, kind, title, content and position, so a draft can be
	/// restored without holding the live MaterialPart objects.
	/// </summary>
	private sealed record MaterialDraftPartSnapshot(
		string Id,
		string PartKind,
		string Title,
		string Content,
		int SortOrder)
	{
		/// <summary>
		/// Copies the five fields by value; a change made to the part afterwards does not reach the
		/// snapshot.
		/// </summary>
		public static MaterialDraftPartSnapshot FromMaterialPart(MaterialPart part) =>
			new(part.Id, part.PartKind, part.Title, part.Content, part.SortOrder);

		/// <summary>
		/// Returns a new MaterialPart each call, keeping the stored Id and SortOrder so restored
		/// parts keep their identity and order.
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
