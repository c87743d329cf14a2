namespace OfflineAnalyzer.App.ViewModels;

/// <summary>
/// 中央主內容顯示模式：Summary（全局 4 欄或 Pseudo-integrated）、Detail（逐檔檢視）或 Empty
/// </summary>
public enum CenterMode
{
    /// <summary>中央顯示選定檔案的逐檔 Detail hero view</summary>
    Detail,

    /// <summary>中央顯示全局 Summary hero view（4 欄或 Pseudo-integrated），不依附於選定檔案</summary>
    Summary,

    /// <summary>空狀態</summary>
    Empty
}
