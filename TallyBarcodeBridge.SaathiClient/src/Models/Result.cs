namespace TallyBarcodeBridge.SaathiClient.Models;

/// <summary>A value or the message that explains why there is none.</summary>
public sealed class Result<T>
{
    public T Value { get; }
    public string Error { get; }
    public bool IsErr { get; }

    private Result(T value, string error, bool isErr) { Value = value; Error = error; IsErr = isErr; }

    public static Result<T> Ok(T value) => new(value, "", false);
    public static Result<T> Err(string error) => new(default!, error, true);
}
