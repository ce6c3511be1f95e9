using NorraVio.WinUI.Models.Ai;
using Xunit;

namespace NorraVio.Tests.App.Models;

/// <summary>
/// The AI assist buttons look up every field type, transform and artifact type they send in the
/// semantic catalogs, which throw for a value without an entry.
/// </summary>
public sealed class AiAssistSemanticCatalogTests
{
    [Fact]
    public void EveryAssistValue_HasASemanticSpec()
    {
        Assert.All(Enum.GetValues<AiAssistFieldType>(), type => Assert.Equal(type, FieldSemanticCatalog.Get(type).FieldType));
        Assert.All(Enum.GetValues<AiTextTransform>(), transform => Assert.Equal(transform, TransformSemanticCatalog.Get(transform).Transform));
        Assert.All(Enum.GetValues<AiArtifactSemanticType>(), type => Assert.Equal(type, ArtifactSemanticCatalog.Get(type).ArtifactType));
    }

    [Theory]
    [InlineData(10, "teacher_note")]
    [InlineData(17, "generic_prose")]
    public void ClassroomEditorCastPositions_NameTheIntendedArtifacts(int position, string role) =>
        Assert.Equal(role, ArtifactSemanticCatalog.Get((AiArtifactSemanticType)position).SemanticRole);
}
