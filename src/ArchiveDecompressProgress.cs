/*
 * Tracks extraction progress of a SharpCompress archive by subscribing in the constructor to its
 * bytes-read, entry-begin and entry-end events. Bytes of finished entries build up in one counter,
 * and the current entry's running count sits in another. Their sum, divided by the archive's total
 * uncompressed size, is the overall fraction. Bytes-read events, and the entry end that reaches
 * the total, go through NotifyProgress, which throttles the callback and drops it once completion
 * is reported.
 */
using SharpCompress.Common;

public sealed class ArchiveDecompressProgress
{
    public delegate void ProgressNotify(ArchiveDecompressProgress progress);

    public SharpCompress.Archives.IArchiveEntry currentEntry { get; private set; }

    // 全部流(包含Header头信息流)的字节数与entries全部文件流字节数之和相等,如果需要计算progress的,需要这个totalSize
    private ProgressNotify progressNotify;

    private long mTotalProcessedEntrySize;      // 已处理好的入口文件流的字节数(完整的文件)
    private long mCurrentEntryProcessedSize;    // 当前处理的流已经处理的字节数

    private long mTotalSize;    // 全部文件解压后的字节数

    public long totalProcessedEntrySize { get { return mTotalProcessedEntrySize; } }
    public long currentEntryProcessedSize { get { return mCurrentEntryProcessedSize; } }

    public long totalProcessedSize { get { return mTotalProcessedEntrySize + mCurrentEntryProcessedSize; } }
    public long totalSize { get { return mTotalSize; } }
    /// <summary>
    /// With a total of 1000 and 250 processed this yields 0.25; an archive whose total is zero
    /// reports 1.
    /// </summary>
    public float totalProgress { get { return mTotalSize != 0 ? (float)((double)totalProcessedSize / mTotalSize) : 1.0f; } }
    public float currentEntryProgress { get { return null != currentEntry ? (float)((double)mCurrentEntryProcessedSize / currentEntry.Size) : 0f; } }

    public bool isFinished { get { return totalProcessedSize >= mTotalSize; } }

    public ArchiveDecompressProgress(SharpCompress.Archives.IArchive archive, ProgressNotify callback)
    {
        archive.CompressedBytesRead += OnCompressedBytesRead;
        archive.EntryExtractionBegin += OnEntryExtractionBegin;
        archive.EntryExtractionEnd += OnEntryExtractionEnd;

        progressNotify = callback;

        mTotalSize = archive.TotalUncompressSize;

        // One two-hundredth of the total, e.g. 5000 for 1,000,000 bytes, giving about 200
        // callbacks plus the final one; totals under 200 give 0, so every event notifies.
        notifySizeThreshold = mTotalSize / 200;     // 不需要调的太细,反正如果中途有错误,该线程也会被注销掉。
    }

    private long lastNotifySize;
    private long notifySizeThreshold;
    private void NotifyProgress()
    {
        if (null != progressNotify)
        {
            if ((totalProcessedSize - lastNotifySize) >= notifySizeThreshold || isFinished)
            {
                progressNotify(this);
                lastNotifySize = totalProcessedSize;

                if (isFinished)
                    progressNotify = null;      // 防止出现OnEntryExtractionEnd->OnCompressedBytesRead->未调progress的bug
            }
        }
    }

    void OnEntryExtractionBegin(object sender, SharpCompress.Common.ArchiveExtractionEventArgs<SharpCompress.Archives.IArchiveEntry> args)
    {
        currentEntry = args.Item;
        mCurrentEntryProcessedSize = 0;
    }

    void OnEntryExtractionEnd(object sender, SharpCompress.Common.ArchiveExtractionEventArgs<SharpCompress.Archives.IArchiveEntry> args)
    {
        // Adds the entry's full Size rather than the bytes counted for it, then clears the current
        // counter so those bytes are not counted twice in the sum.
        mTotalProcessedEntrySize += currentEntry.Size;
        mCurrentEntryProcessedSize = 0;
        currentEntry = null;

        // Only the entry end that reaches the total notifies here, so completion is reported even
        // when the last bytes-read event fell below the threshold.
        if (mTotalProcessedEntrySize >= mTotalSize)
            NotifyProgress();
    }

    void OnCompressedBytesRead(object sender, SharpCompress.Common.CompressedBytesReadEventArgs args)
    {
        // Replaces rather than adds, taking the event's value as the running count for the current
        // entry.
        mCurrentEntryProcessedSize = args.CompressedBytesRead;
        NotifyProgress();
    }
}
