namespace Pribedex.PrintableCal.Data.Licensing
{
    /// <summary>The store's answer to moving a subscription to another plan.</summary>
    public class PaddleSubscriptionMoveUserResponse
    {
        public bool Success { get; set; }

        /// <summary>Why it failed; null on success.</summary>
        public ErrorInfo Error { get; set; }

        public class ErrorInfo
        {
            public string Message { get; set; }
        }
    }
}
