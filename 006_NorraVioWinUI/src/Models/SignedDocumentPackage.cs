using System.Collections;

namespace NorraVio.WinUI.Models;

/// <summary>
/// One document package the teacher has signed off, handed on as the one-item list that the
/// preview and export services take.
/// </summary>
public sealed class SignedDocumentPackage<TPackage> : IReadOnlyList<TPackage>
{
    private readonly TPackage _package;

    public SignedDocumentPackage(TPackage package)
    {
        _package = package;
    }

    public int Count => 1;

    public TPackage this[int index] => index == 0 ? _package : throw new ArgumentOutOfRangeException(nameof(index));

    public IEnumerator<TPackage> GetEnumerator()
    {
        yield return _package;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
