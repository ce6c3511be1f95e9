/*
 * A titled group of evaluation rows whose observable collection is never replaced.
 */
namespace NorraVio.WinUI.Models;

using System.Collections.ObjectModel;

public sealed class EvaluationDateGroup
{
    public string Title { get; set; } = string.Empty;

    public ObservableCollection<EvaluationListItem> Evaluations { get; } = new();
}
