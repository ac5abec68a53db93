/// <summary>
/// Turns a byte count into text using 1024-based steps and drops trailing decimal zeros: 512 gives
/// 512B, 1536 gives 1.5KB, and 1048576 gives 1MB.
/// </summary>
public static class HotUpdateUtility
{
    public static string GetReadableSizeString(long size)
    {
        if (size < 1024)
        {
            return string.Format("{0}B", size);
        }
        else if (size < 1048576)
        {
            return string.Format("{0:###.##}KB", size / 1024.0);
        }
        else if (size < 1073741824)
        {
            return string.Format("{0:###.##}MB", size / 1048576.0);
        }
        else
        {
            return string.Format("{0:###.##}GB", size / 1073741824.0);
        }
    }
}
