/*
 * Carries either a value or an error message with optional per-field errors and an HTTP status,
 * built through Success or Failure.
 */
using System.Net;

namespace Renvevik.World.Net.Platform;

public sealed record PlatformResult<T>(
    T? Value,
    string? Error,
    IReadOnlyDictionary<string, string[]> FieldErrors,
    HttpStatusCode? Status)
    where T : class
{
    private static readonly IReadOnlyDictionary<string, string[]> EmptyFields =
        new Dictionary<string, string[]>();

    /// <summary>
    /// Success is judged only by whether a value is present, not by Status, so Failure always reads
    /// as not Ok.
    /// </summary>
    public bool Ok => Value is not null;

    public static PlatformResult<T> Success(T value, HttpStatusCode status)
        => new(value, null, EmptyFields, status);

    public static PlatformResult<T> Failure(
        string error,
        HttpStatusCode? status = null,
        IReadOnlyDictionary<string, string[]>? fields = null)
        => new(null, error, fields ?? EmptyFields, status);
}

public sealed record Done;
