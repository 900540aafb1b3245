// Stand-in for the game SDK core's results: a callback gets either a value or an Error.
namespace Gpp.Core
{
    public delegate void ResultCallback<T>(Result<T> result);

    public class Result<T>
    {
        public Result(T value, Error error)
        {
            Value = value;
            Error = error;
        }

        public T Value { get; }
        public Error Error { get; }
        public bool IsError => Error != null;
    }

    public static class ResultCallbackExtensions
    {
        // A missing callback is skipped, as the Try in the names says.
        public static void TryOk<T>(this ResultCallback<T> callback, T value)
        {
            callback?.Invoke(new Result<T>(value, null));
        }

        public static void TryError<T>(this ResultCallback<T> callback, Error error)
        {
            callback?.Invoke(new Result<T>(default, error));
        }

        public static void TryError<T>(this ResultCallback<T> callback, ErrorCode code, string message = null)
        {
            callback.TryError(new Error(code, message));
        }
    }

    public class Error
    {
        public Error(ErrorCode code, string message = null)
        {
            Code = code;
            Message = message;
        }

        public ErrorCode Code { get; }
        public string Message { get; }
    }

    public enum ErrorCode
    {
        NotFound,
        InvalidRequest,
        ISteamClientNotInitializedError,
        ErrorGetSteamSessionTicket,
        ErrorGetFailedToken,
        ErrorGetSteamDlcList,
        IapPaymentErrorCode,
        IapSteamOverlayAgreementErrorCode,
        IapUserCancelErrorCode,
    }
}
