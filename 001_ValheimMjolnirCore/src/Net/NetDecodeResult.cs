/*
 * Carries the outcome of decoding a network message: either a decoded `MjolnirNetMessage`, or a
 * `NetDecodeFailure` with a default message.
 */
namespace ValheimMjolnir.Core.Net
{
    public readonly struct NetDecodeResult
    {
        private NetDecodeResult(bool success, MjolnirNetMessage message, NetDecodeFailure failure)
        {
            Success = success;
            Message = message;
            Failure = failure;
        }

        public bool Success { get; }

        public MjolnirNetMessage Message { get; }

        public NetDecodeFailure Failure { get; }

        public static NetDecodeResult Ok(MjolnirNetMessage message) =>
            new NetDecodeResult(true, message, NetDecodeFailure.None);

        /// <summary>
        /// The message is left as its default value, so callers must check `Success` before they
        /// read `Message`.
        /// </summary>
        public static NetDecodeResult Fail(NetDecodeFailure failure) =>
            new NetDecodeResult(false, default(MjolnirNetMessage), failure);
    }
}
