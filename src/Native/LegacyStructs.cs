using System.Runtime.InteropServices;

namespace OfflineAnalyzer.App.Native;

/// <summary>
/// 對應 C++ OAAnchorWindow { int windowIndex; double loudness; }
/// 使用 Pack=8 確保與 MSVC /Zp8 的欄位對齊一致
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct OAAnchorWindow
{
    /// <summary>
    /// With Pack = 8, Loudness starts at offset 8 after 4 padding bytes, giving a 16-byte struct
    /// that must match the native side.
    /// </summary>
    public int WindowIndex;
    public double Loudness;
}

/// <summary>
/// 對應 C++ OAEBUBlock { double timestamp; double loudness; }
/// 使用 Pack=8 確保與 MSVC /Zp8 的欄位對齊一致
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct OAEBUBlock
{
    /// <summary>
    /// This struct has two doubles, so its layout is 16 bytes without padding.
    /// </summary>
    public double Timestamp;
    public double Loudness;
}
