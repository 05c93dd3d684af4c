namespace SphinxLib.Network
{
    /// <summary>
    /// A client's update progress as the operator receives it.
    /// </summary>
    public class ClientUpdateProgress
    {
        /// <summary>
        /// Sent as a byte.
        /// </summary>
        public enum UpdateStage : byte
        {
            Download
        }

        public ClientUpdateProgress(UpdateStage stage, long progress, long total, long totalProgress)
        {
            Stage = stage;
            Progress = progress;
            Total = total;
            TotalProgress = totalProgress;
        }

        public UpdateStage Stage { get; }
        public long Progress { get; }
        public long Total { get; }
        public long TotalProgress { get; }
    }
}
