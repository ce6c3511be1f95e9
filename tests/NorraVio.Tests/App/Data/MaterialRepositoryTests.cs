/*
 * Checks material aggregates. SaveAggregate writes a material with its parts, and a later save
 * replaces those parts. A blank id is refused, delete cascades to parts, and a storage fault
 * before commit leaves nothing behind. Each test adds the math subject first, because NewMaterial
 * points at it. The last test wraps the real connection factory in a class that also implements
 * the fault injector interface, so the repository fails at a chosen point.
 */
using Microsoft.Data.Sqlite;
using NorraVio.Models;
using NorraVio.Persistence.Repositories;
using NorraVio.Repositories;
using NorraVio.WinUI.Services.Startup;
using Xunit;

namespace NorraVio.Tests.App.Data;

public sealed class MaterialRepositoryTests
{
    private static MaterialPart Part(string kind, string content, int sortOrder) => new() { PartKind = kind, Title = kind, Content = content, SortOrder = sortOrder, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };

    [Fact]
    public void Material_IsSavedWithItsPartsAndSavedAgainWithNewOnes()
    {
        using var db = new TeachingDatabase();
        db.AddSubject();
        var materials = new MaterialRepository(db.Connections);
        var parts = new MaterialPartRepository(db.Connections);
        var material = db.NewMaterial("Reading");

        materials.SaveAggregate(material, [Part("StudentPage", "Read the text.", 0), Part("Solution", "Answers", 1)], isNew: true);
        material.Title = "Reading 2";
        // A save with isNew false and one part leaves only that part; both earlier parts are gone.
        materials.SaveAggregate(material, [Part("StudentPage", "Read it twice.", 0)], isNew: false);

        Assert.Equal("Reading 2", materials.GetById(material.Id)!.Title);
        var stored = Assert.Single(parts.GetByMaterialId(material.Id));
        Assert.Equal(("StudentPage", "Read it twice."), (stored.PartKind, stored.Content));
    }

    [Fact]
    public void SaveAggregate_WithoutId_IsRefusedAndDeleteRemovesParts()
    {
        using var db = new TeachingDatabase();
        db.AddSubject();
        var materials = new MaterialRepository(db.Connections);
        var material = db.NewMaterial("Reading");
        materials.SaveAggregate(material, [Part("StudentPage", "Text", 0)], isNew: true);

        var unnamed = db.NewMaterial("Unsaved");
        unnamed.Id = "";
        Assert.Throws<RepositoryValidationException>(() => materials.SaveAggregate(unnamed, [], isNew: true));
        materials.Delete(material.Id);
        Assert.Equal(0, db.Count("material_parts"));
    }

    [Fact]
    public void FaultBeforeCommit_LeavesNeitherMaterialNorParts()
    {
        using var db = new TeachingDatabase();
        db.AddSubject();
        // The wrapper throws only when the repository reports the BeforeCommit point.
        var materials = new MaterialRepository(new FaultingConnections(db.Connections, RepositoryStorageFaultPoint.BeforeCommit));

        var error = Assert.Throws<StorageOperationException>(() => materials.SaveAggregate(db.NewMaterial("Reading"), [Part("StudentPage", "Text", 0)], isNew: true));
        // The injected IOException surfaces as StorageOperationException with kind IoFailure.
        Assert.Equal(StorageFailureKind.IoFailure, error.Kind);
        // Adding the two counts checks in one assertion that neither the material nor its part was
        // kept.
        Assert.Equal(0, db.Count("materials") + db.Count("material_parts"));
    }

    /// <summary>
    /// Passes connections through unchanged; only ThrowIfRequested adds behaviour. It throws an
    /// IOException naming the operation when the reported point matches failAt, and does nothing at
    /// any other point.
    /// </summary>
    private sealed class FaultingConnections(IDatabaseConnectionFactory inner, RepositoryStorageFaultPoint failAt) : IDatabaseConnectionFactory, IRepositoryStorageFaultInjector
    {
        public SqliteConnection CreateConnection() => inner.CreateConnection();

        public SqliteConnection OpenConnection() => inner.OpenConnection();

        public void ThrowIfRequested(string operation, RepositoryStorageFaultPoint point)
        {
            if (point == failAt) throw new IOException("Injected fault at " + operation);
        }
    }
}
