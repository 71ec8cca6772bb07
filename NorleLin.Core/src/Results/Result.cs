using System.Diagnostics.CodeAnalysis;

namespace NorleLin.Core.Results;

/// <summary>
/// Outcome of an operation that returns no value: a success, or a failure with a French message
/// for the user and an optional stable code for callers.
/// </summary>
public class Result
{
    protected Result(bool isSuccess, string? error, string? errorCode)
    {
        IsSuccess = isSuccess;
        Error = error;
        ErrorCode = errorCode;
    }

    [MemberNotNullWhen(false, nameof(Error))]
    public bool IsSuccess { get; }

    [MemberNotNullWhen(true, nameof(Error))]
    public bool IsFailure => !IsSuccess;

    /// <summary>Message shown to the user; null on success.</summary>
    public string? Error { get; }

    /// <summary>Stable code that callers match on; null when the failure has none.</summary>
    public string? ErrorCode { get; }

    public static Result Success() => new(true, null, null);

    public static Result Failure(string error, string? errorCode = null) => new(false, error, errorCode);

    public static Result<T> Success<T>(T value) => new(true, value, null, null);

    public static Result<T> Failure<T>(string error, string? errorCode = null) => new(false, default, error, errorCode);
}

/// <summary>Outcome of an operation that returns a value on success.</summary>
public sealed class Result<T>
{
    internal Result(bool isSuccess, T? value, string? error, string? errorCode)
    {
        IsSuccess = isSuccess;
        Value = value;
        Error = error;
        ErrorCode = errorCode;
    }

    [MemberNotNullWhen(true, nameof(Value))]
    [MemberNotNullWhen(false, nameof(Error))]
    public bool IsSuccess { get; }

    [MemberNotNullWhen(false, nameof(Value))]
    [MemberNotNullWhen(true, nameof(Error))]
    public bool IsFailure => !IsSuccess;

    /// <summary>The value; default on failure.</summary>
    public T? Value { get; }

    public string? Error { get; }

    public string? ErrorCode { get; }
}
