using UnityEngine;

/// <summary>
/// 首冲包相关PlayerPrefs键值
/// </summary>
public static class FirstPlayerPrefKeys
{
    /// <summary>
    /// 客户端游戏版本号
    /// </summary>
    public const string GameVersion = "DRIVER_GameVersion";

    /// <summary>
    /// 登陆游戏前的客户端版本
    /// </summary>
    public const string OriginalGameVersion = "DRIVER_OriginalGameVersion";

    //是否使用第三方wifi
    public const string Use37Wifi = "DRIVER_Use37Wifi";

    /// <summary>
    /// 游戏包的种类
    /// </summary>
    public const string GamePackageFlag = "DRIVER_GamePackageFlag"; 

    /// <summary>
    /// 首冲包是否完整下载
    /// </summary>
    public const string IsPackageComplete = "DRIVER_IsPackageComplete";

    /// <summary>
    /// 用于判断打开小游戏以后是否被强制关闭了
    /// </summary>
    public const string IsActiveUpdate = "DRIVER_IsActiveUpdate";
}
