/*
 * Declares Win32 interop. FindWindow and SendMessage come from user32, together with the
 * WM_COPYDATA message id and the COPYDATASTRUCT layout that message carries. MoveFileEx comes from
 * kernel32 along with its move flags. Callers must pass layouts and flag values exactly as the
 * Windows API expects.
 */
using System;
using System.Runtime.InteropServices;

namespace WebAgent.Managers
{
  internal static class NativeMethods
  {
    /// <summary>
    /// Values match the Win32 MOVEFILE_* constants and can be combined with | for MoveFileEx.
    /// </summary>
    internal enum MoveFileFlags
    {
      MovefileReplaceExisting = 0x00000001,
      MovefileCopyAllowed = 0x00000002,
      MovefileDelayUntilReboot = 0x00000004,
      MovefileWriteThrough = 0x00000008
    }

    internal static readonly uint WmCopyData = 74;

    /// <summary>
    /// Field order must match the native COPYDATASTRUCT: dwData, then the byte count cbData, then
    /// the pointer to the data.
    /// </summary>
    internal struct CopyDataStruct
    {
      public IntPtr dwData;
      public int cbData;
      public IntPtr lpData;
    }

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    internal static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32", CharSet=CharSet.Unicode)]
    internal static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);
  }
}
