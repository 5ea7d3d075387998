using System.Runtime.InteropServices;

namespace RalviTix.Services;

/// <summary>
/// The native Windows calls the window makes (<c>using static RalviTix.Services.Win32</c>):
/// the window's DPI for sizing and the common file-open dialog for choosing a firmware file.
/// </summary>
internal static class Win32
{
    /// <summary>DPI of the monitor the window is on (96 = 100 %).</summary>
    [DllImport("user32.dll")]
    public static extern int GetDpiForWindow(IntPtr hwnd);

    /// <summary>Shows the common Open dialog; false when the user cancels or the call fails.</summary>
    [DllImport("comdlg32.dll", EntryPoint = "GetOpenFileNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetOpenFileName(ref OPENFILENAME ofn);

    /// <summary>OPENFILENAMEW, laid out as comdlg32 expects it.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct OPENFILENAME
    {
        public int lStructSize;
        public IntPtr hwndOwner;
        public IntPtr hInstance;
        public string lpstrFilter;
        public string lpstrCustomFilter;
        public int nMaxCustFilter;
        public int nFilterIndex;
        public string lpstrFile;
        public int nMaxFile;
        public string lpstrFileTitle;
        public int nMaxFileTitle;
        public string lpstrInitialDir;
        public string lpstrTitle;
        public int Flags;
        public short nFileOffset;
        public short nFileExtension;
        public string lpstrDefExt;
        public IntPtr lCustData;
        public IntPtr lpfnHook;
        public string lpTemplateName;
        public IntPtr pvReserved;
        public int dwReserved;
        public int FlagsEx;
    }
}
