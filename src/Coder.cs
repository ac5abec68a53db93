/*
 * Numeric codes for steps taken before gameplay, from startup and downloads to account and
 * character actions, plus a contract for processing a byte slice.
 */
using UnityEngine;

public enum kBeforeGameRecord
{
    kNone = 0,
    kReg = 102,                     //注册角色
    kLogin = 103,                   //登录游戏
    kChooseServer = 104,            //选择服务器
    kChooseActor = 105,             //选择角色
    kCreateActor = 106,             //创建角色

    kGameStart = 107,               //游戏启动
    kGameDecompress = 108,          //解压缩
    kSdkStart = 109,                //启动SDK

    kStartFirstPkgDownload = 110,   //下载首充包开始
    kEndFirstPkgDownload = 111,     //完成首充包下载
    kEndFirstPkgSilentDownload = 112,   //完成数据包静默下载
    kEndHotUpdateDownload = 113,    //完成热更下载
}
public interface ICoder
{
    /// <summary>
    /// Takes the range of src that starts at offset and spans length bytes, and hands back an array
    /// through dst along with a bool result.
    /// </summary>
    bool Code(byte[] src, int offset, int length, out byte[] dst);
}
