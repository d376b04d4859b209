/*
 * Builds a set of frozen brushes from the Windows colour mode. In high contrast the brushes come
 * from system colours; otherwise one of two fixed palettes is picked by the registry's app
 * light-mode value. Current reads the settings only at call time, so it must be called again after
 * a system change, and SameAs tells when the new result needs no rebuild.
 */
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

// 画面の色。Windows の「アプリのモード」（ライト／ダーク）に従い、ハイコントラストではシステムの色を使う。
internal sealed class Theme
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const int UseImmersiveDarkMode = 20;

    public Brush Canvas { get; private set; }
    public Brush Card { get; private set; }
    public Brush Ink { get; private set; }
    public Brush Muted { get; private set; }
    public Brush Line { get; private set; }
    public Brush Accent { get; private set; }
    public Brush AccentInk { get; private set; }
    public Brush Tint { get; private set; }
    public Brush Hover { get; private set; }
    public Brush Warning { get; private set; }
    public Brush HighPriority { get; private set; }
    public Brush Saturday { get; private set; }
    public Brush Sunday { get; private set; }
    public Brush SaturdayTint { get; private set; }
    public Brush SundayTint { get; private set; }

    public bool Dark { get; private set; }
    public bool HighContrast { get; private set; }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    // Colours in the order of the properties above, from Canvas to SundayTint.
    private Theme(bool dark, bool contrast, params Color[] colors)
    {
        Dark = dark;
        HighContrast = contrast;
        Canvas = Solid(colors[0]);
        Card = Solid(colors[1]);
        Ink = Solid(colors[2]);
        Muted = Solid(colors[3]);
        Line = Solid(colors[4]);
        Accent = Solid(colors[5]);
        AccentInk = Solid(colors[6]);
        Tint = Solid(colors[7]);
        Hover = Solid(colors[8]);
        Warning = Solid(colors[9]);
        HighPriority = Solid(colors[10]);
        Saturday = Solid(colors[11]);
        Sunday = Solid(colors[12]);
        SaturdayTint = Solid(colors[13]);
        SundayTint = Solid(colors[14]);
    }

    public static Theme Current()
    {
        if (SystemParameters.HighContrast)
        {
            // ハイコントラストでは色分けをやめ、強調はシステムの選択色とリンク色だけにする。
            Color window = SystemColors.WindowColor, text = SystemColors.WindowTextColor, link = SystemColors.HotTrackColor;
            // Weighted brightness of the window colour: (30,30,30) gives 30, which is under 128,
            // so dark; white gives 255, so light.
            bool darkWindow = window.R * 0.299 + window.G * 0.587 + window.B * 0.114 < 128;
            // In order, canvas, card, tint, hover and both weekend tints take the window colour,
            // Warning and HighPriority take the link colour, and the weekend colours take plain
            // text.
            return new Theme(darkWindow, true, window, window, text, text, text, SystemColors.HighlightColor, SystemColors.HighlightTextColor,
                window, window, link, link, text, text, window, window);
        }
        if (AppsUseDarkTheme())
        {
            return new Theme(true, false, Hex(0x1C1D20), Hex(0x26282C), Hex(0xEDEEF0), Hex(0xA3A9B2), Hex(0x3A3D43), Hex(0x6EA2F7), Hex(0x0F1216),
                Hex(0x23334D), Hex(0x30333A), Hex(0xFF7B86), Hex(0xFFA468), Hex(0x80A9FF), Hex(0xFF8C8C), Hex(0x232A37), Hex(0x33272A));
        }
        return new Theme(false, false, Hex(0xF4F5F7), Hex(0xFFFFFF), Hex(0x1B1D21), Hex(0x5E6570), Hex(0xDFE2E7), Hex(0x2161C7), Hex(0xFFFFFF),
            Hex(0xE7EFFC), Hex(0xEFF1F4), Hex(0xC42B3E), Hex(0xB4511A), Hex(0x2B5FC4), Hex(0xC53535), Hex(0xF2F6FD), Hex(0xFDF2F2));
    }

    // 二つの配色が同じなら、画面を作り直す必要はない。ハイコントラストは色そのものが変わりうるので、常に違うものとみなす。
    public bool SameAs(Theme other)
    {
        // Two light or two dark themes compare equal; a high-contrast theme is unequal even to
        // itself.
        return other != null && !HighContrast && !other.HighContrast && Dark == other.Dark;
    }

    // タイトルバーをダークモードにする（DWMWA_USE_IMMERSIVE_DARK_MODE）。古い Windows では何も起きない。
    public void ApplyCaption(Window window)
    {
        IntPtr handle = new WindowInteropHelper(window).Handle;
        // A window whose handle is not yet created gets nothing, so this has to run again once the
        // handle exists.
        if (handle == IntPtr.Zero)
            return;
        // Writing 0 as well as 1 lets a switch back to light clear a dark title bar.
        int value = Dark ? 1 : 0;
        try
        {
            // The returned HRESULT is ignored, so a Windows version that rejects the attribute
            // fails silently.
            DwmSetWindowAttribute(handle, UseImmersiveDarkMode, ref value, sizeof(int));
        }
        catch (DllNotFoundException)
        {
        }
        catch (EntryPointNotFoundException)
        {
        }
    }

    private static bool AppsUseDarkTheme()
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(PersonalizeKey))
            {
                // 値がない（古い Windows など）ときはライト。
                object value = key == null ? null : key.GetValue("AppsUseLightTheme");
                // Only a stored 0 means dark; a missing key or value, or a value that is not an
                // integer, gives light.
                return value is int && (int)value == 0;
            }
        }
        catch (Exception)
        {
            // Any registry error also falls back to the light palette.
            return false;
        }
    }

    private static Color Hex(uint rgb)
    {
        // Takes bits 16–23, 8–15 and 0–7 as red, green and blue, so 0x123456 gives 0x12, 0x34 and
        // 0x56; higher bits are dropped.
        return Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    private static Brush Solid(Color color)
    {
        var brush = new SolidColorBrush(color);
        // Frozen brushes cannot be changed and can be used from any thread.
        brush.Freeze();
        return brush;
    }
}
