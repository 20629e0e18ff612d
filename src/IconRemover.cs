/*
 * Removes the caption icon and chosen caption buttons from a WPF window and can add a context-help
 * button that raises a static event. A caller stores the options in an instance and subscribes
 * OnSourceInitialized to the window's SourceInitialized, because the native handle exists only
 * from then on. That handler passes the options to UpdateWindowStyle, which rewrites the style and
 * extended style through user32 and, for help, hooks HelpHook into the window's message loop.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;

public class IconRemover
{
    #region Interop

    /// <summary>
    /// Win32 index and flag values; the SWP flags are single bits ORed into one SetWindowPos flags
    /// argument.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_DLGMODALFRAME = 0x0001;
    private const int SWP_NOSIZE = 0x0001;
    private const int SWP_NOMOVE = 0x0002;
    private const int SWP_NOZORDER = 0x0004;
    private const int SWP_FRAMECHANGED = 0x0020;
    private const uint WM_SETICON = 0x0080;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr hwndInsertAfter, int x, int y,
        int width, int height, uint flags);

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

    #endregion

    /// <summary>
    /// Options captured by the constructor and applied only later, in OnSourceInitialized.
    /// </summary>
    private bool removeIcon;
    private bool removeMinimize;
    private bool removeMaximize;
    private bool removeClose;
    private bool addHelp;

    public IconRemover(bool removeIcon, bool removeMinimize, bool removeMaximize, bool removeClose = false, bool addHelp = false)
    {
        this.removeIcon = removeIcon;
        this.removeMinimize = removeMinimize;
        this.removeMaximize = removeMaximize;
        this.removeClose = removeClose;
        this.addHelp = addHelp;
    }

    /// <summary>
    /// Unhooks itself after applying the styles, so it runs once per subscription.
    /// </summary>
    public void OnSourceInitialized(object sender, EventArgs e)
    {
        Window window = (Window)sender;
        IntPtr hWnd = new WindowInteropHelper(window).Handle;

        UpdateWindowStyle(window, hWnd, removeIcon, removeMinimize, removeMaximize, removeClose, addHelp);

        window.SourceInitialized -= OnSourceInitialized;
    }

    private static void UpdateWindowStyle(Window window, IntPtr hWnd, bool removeIcon, bool removeMinimize, bool removeMaximize, bool removeClose, bool addHelp)
    {
        const int Style = -16;
        // Maximize button for window
        const int MaximizeIcon = 0x00010000;

        // Minimize button for window
        const int MinimizeIcon = 0x00020000;

        // Close button for window
        const int CloseIcon = 0x00080000;

        const int HelpIcon = 0x00000400;

        // Read-modify-write: only the chosen bits are cleared, e.g. with minimize and maximize set
        // and only removeMinimize true, the maximize bit stays.
        int value = GetWindowLong(hWnd, Style);

        if (removeMinimize)
            value = value & ~MinimizeIcon;
        if (removeMaximize)
            value = value & ~MaximizeIcon;
        if (removeClose)
            value = value & ~CloseIcon;

        SetWindowLong(hWnd, Style, value);

        // Written back even when addHelp is false, then unchanged; the icon branch re-reads it, so
        // both changes add up.
        value = GetWindowLong(hWnd, GWL_EXSTYLE);
        if (addHelp)
            value = value | HelpIcon;
        SetWindowLong(hWnd, GWL_EXSTYLE, value);

        // WS_EX_DLGMODALFRAME hides the caption icon. Frame style changes take effect only after
        // SetWindowPos with SWP_FRAMECHANGED, and the other flags keep position, size and Z order.
        if (removeIcon)
        {
            // Get the current extended window style
            int exStyle = GetWindowLong(hWnd, GWL_EXSTYLE);

            // Set the extended window style to not display a window icon
            SetWindowLong(hWnd, GWL_EXSTYLE, exStyle | WS_EX_DLGMODALFRAME);

            // Fix incorrectly sized WPF window
            SetWindowPos(hWnd, IntPtr.Zero, 0, 0, 0, 0, SWP_FRAMECHANGED | SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER);
        }
        // Register HelpHook as event handler, for the help button added above
        if (addHelp)
            ((HwndSource)PresentationSource.FromVisual(window)).AddHook(HelpHook);
    }

    /// <summary>
    /// Clears the minimize, maximize and close bits without conditions and leaves the extended
    /// style and icon alone.
    /// </summary>
    private static void UpdateWindowStyle(Window window, IntPtr hWnd)
    {
        const int Style = -16;
        // Maximize button for window
        const int MaximizeIcon = 0x00010000;

        // Minimize button for window
        const int MinimizeIcon = 0x00020000;

        // Close button for window
        const int CloseIcon = 0x00080000;

        int value = GetWindowLong(hWnd, Style);

        value = value & ~MinimizeIcon;
        value = value & ~MaximizeIcon;
        value = value & ~CloseIcon;

        SetWindowLong(hWnd, Style, value);
    }

    private static IntPtr HelpHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
         //Handle messages...
        const int WM_SYSCOMMAND = 0x0112;
        const int SC_CONTEXTHELP = 0xF180;
        // The low four bits of a system command's wParam are used by the system, so they are
        // masked off before the comparison.
        if (msg == WM_SYSCOMMAND && (((long)wParam) & 0xfff0) == SC_CONTEXTHELP)
        {
            if (OnHelpClick != null)
                OnHelpClick();
            // Marking it handled stops WPF and the default window procedure from acting on it.
            handled = true;
        }

        return IntPtr.Zero;
    }

    public delegate void HelpEvent();
    /// <summary>
    /// Static, so one subscriber list serves every window hooked with HelpHook.
    /// </summary>
    public static event HelpEvent OnHelpClick;
}
