namespace SphinxLib.Network
{
    /// <summary>
    /// One progress report of a running process: Progress is the part since the last report,
    /// TotalProgress all done so far of Total.
    /// </summary>
    public class ProcessProgress
    {
        public enum ProcessProgressType
        {
            Download
        }

        public ProcessProgress(ProcessProgressType type, long total, long progress, long totalProgress, string text)
        {
            Type = type;
            Total = total;
            Progress = progress;
            TotalProgress = totalProgress;
            Text = text;
        }

        public ProcessProgressType Type { get; }
        public long Total { get; }
        public long Progress { get; }
        public long TotalProgress { get; }
        public string Text { get; }
    }
}
