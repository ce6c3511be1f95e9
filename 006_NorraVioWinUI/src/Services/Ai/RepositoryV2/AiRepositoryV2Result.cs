/*
 * Carries either a value or a coded failure with a message and an optional field name.
 */
namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

public sealed record AiRepositoryV2Failure(AiRepositoryV2Error Code, string SafeMessage, string? Field = null);
public sealed record AiRepositoryV2Result<T>(T? Value, AiRepositoryV2Failure? Failure)
{
    /// <summary>
    /// A result built by Ok with a null value still reports false.
    /// </summary>
    public bool Success => Failure is null && Value is not null;
    public static AiRepositoryV2Result<T> Ok(T value) => new(value,null);
    public static AiRepositoryV2Result<T> Fail(AiRepositoryV2Error code, string message, string? field=null) => new(default,new AiRepositoryV2Failure(code,message,field));
}
