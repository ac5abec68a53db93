using UnityEngine;

#region (static) 多语言文案表
/// <summary>
/// 多语言文案表
/// </summary>
public static class FirstpassLanguage
{
    /// <summary>
    /// 正在检测游戏版本
    /// </summary>
    public const string CheckingVersion = "正在检测游戏版本...";
    /// <summary>
    /// 加载资源清单
    /// </summary>
    public const string LoadingManifest = "正在加载清单...";
    /// <summary>
    /// 正在为您的首次使用配置资源，请稍候(不消耗流量)
    /// </summary>
    public const string Installing = "正在为您的首次使用配置资源，请稍候(不消耗流量)";
    /// <summary>
    /// 检测到重要文件丢失，正在重新配置资源，请稍候(不消耗流量)
    /// </summary>
    public const string MissingReinstall = "检测到重要文件丢失，正在重新配置资源，请稍候(不消耗流量)";
    /// <summary>
    /// 正在更新
    /// </summary>
    public const string Updating = "正在更新，请稍候";
    /// <summary>
    /// 正在加载(进度条上面那个)
    /// </summary>
    public const string Loading = "正在加载...";
    /// <summary>
    /// "正在提取[节名]..."
    /// 参数0：节名
    /// </summary>
    public const string Extracting_A1 = "正在提取{0}...";
    /// <summary>
    /// 正在下载{0}...
    /// 参数0：节名
    /// </summary>
    public const string Loading_A1 = "正在下载{0}...";
    /// <summary>
    /// 正在解压{0}...
    /// 参数0：节名
    /// </summary>
    public const string Uncompressing_A1 = "正在解压{0}...";
    /// <summary>
    /// 正在下载第x/n个文件
    /// 参数0：加载第几个
    /// 参数1：加载总数
    /// </summary>
    public const string Loading_A2 = "正在下载第{0}/{1}个文件...";
	/// <summary>
	/// 正在下载约xxM资源，请耐心等候
	/// </summary>
	public const string Loading2_A2 = "正在下载约{0}资源，请耐心等候";
    /// <summary>
    /// 更新失败！请检查手机存储空间和状态后重试
    /// </summary>
    public const string FailedIO = "更新失败！请检查手机存储空间和状态后重试";
    /// <summary>
    /// 更新失败！请检查网络连接和设置后重试
    /// </summary>
    public const string FailedNetwork = "更新失败！请检查网络连接和设置后重试";
}
#endregion
