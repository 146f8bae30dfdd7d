/*
 * Outcome type that carries either success, with an optional value, or an error message with an
 * HTTP status code. Failures get 500 and unauthorized results get 401.
 */
using Microsoft.AspNetCore.Http;

namespace obvoVio.ReportingServices.Plugin.Models;

public class Result
{
    protected Result()
    {
        IsSuccess = true;
        Error = null;
    }

    protected Result(string error, int code)
    {
        IsSuccess = false;
        Error = error;
        Code = code;
    }

    public bool IsSuccess { get; }

    public string Error { get; }

    /// <summary>
    /// Stays null on success; the failure constructor sets it to the status code.
    /// </summary>
    public int? Code { get; set; }

    public static Result Success()
    {
        return new Result();
    }

    public static Result Failure(string error)
    {
        return new Result(error, StatusCodes.Status500InternalServerError);
    }

    public static Result Unauthorized(string error)
    {
        return new Result(error, StatusCodes.Status401Unauthorized);
    }
}

public sealed class Result<TValue> : Result
{
    private readonly TValue _value;

    private Result(TValue value)
    {
        _value = value;
    }

    private Result(string error, int code) : base(error, code)
    {
        _value = default;
    }

    public TValue Value
    {
        get
        {
            // A failed result holds only default(TValue), so reading it throws rather than
            // returning a meaningless value.
            if (!IsSuccess)
            {
                throw new InvalidOperationException("Value can not be accessed when IsSuccess is false");
            }

            return _value;
        }
    }

    public static Result<TValue> Success(TValue value)
    {
        return new Result<TValue>(value);
    }

    /// <summary>
    /// Hides the base factory so that calls made through Result&lt;TValue&gt; return the typed
    /// result.
    /// </summary>
    public new static Result<TValue> Failure(string error)
    {
        return new Result<TValue>(error, StatusCodes.Status500InternalServerError);
    }

    public new static Result<TValue> Unauthorized(string error)
    {
        return new Result<TValue>(error, StatusCodes.Status401Unauthorized);
    }
}
