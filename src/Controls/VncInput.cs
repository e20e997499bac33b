/*
 * Translates WPF input into VNC values: it maps pointer positions from the view's coordinates to
 * remote desktop pixels, and maps keys to X11 keysyms.
 */
using System.Windows;
using System.Windows.Input;
using MarcusW.VncClient;

namespace LorneRo.Controls;

public static class VncInput {
    public static Position MapPointer(Point point, double viewWidth, double viewHeight,
        int width, int height) {
        // All four sizes must be positive, although the exception always names viewWidth.
        if (viewWidth <= 0 || viewHeight <= 0 || width <= 0 || height <= 0)
            throw new ArgumentOutOfRangeException(nameof(viewWidth));

        // Aspect-fit mapping; preserve black bars but never drag off remote desktop.
        var scale = Math.Min(viewWidth / width, viewHeight / height);
        // For a 1000x600 view of a 1024x768 desktop, the scale is min(0.977, 0.781) = 0.781, so
        // the image is 800 wide and offsetX is 100. A click at X=100 maps to 0, and a click at
        // X=50 in the bar also clamps to 0.
        var offsetX = (viewWidth - width * scale) / 2;
        var offsetY = (viewHeight - height * scale) / 2;
        return new Position(
            Math.Clamp((int)((point.X - offsetX) / scale), 0, width - 1),
            Math.Clamp((int)((point.Y - offsetY) / scale), 0, height - 1));
    }

    public static KeySymbol? SpecialKey(Key key) {
        // F1 through F24 are contiguous in Key, so F1 gives 0xFFBE and F12 gives 0xFFC9.
        if (key >= Key.F1 && key <= Key.F24) return (KeySymbol)(0xFFBE + (key - Key.F1));
        var value = key switch {
            Key.Back => 0xFF08,
            Key.Tab => 0xFF09,
            Key.Enter => 0xFF0D,
            Key.Escape => 0xFF1B,
            Key.Delete => 0xFFFF,
            Key.Insert => 0xFF63,
            Key.Left => 0xFF51,
            Key.Up => 0xFF52,
            Key.Right => 0xFF53,
            Key.Down => 0xFF54,
            Key.Home => 0xFF50,
            Key.End => 0xFF57,
            Key.PageUp => 0xFF55,
            Key.PageDown => 0xFF56,
            Key.LeftShift => 0xFFE1,
            Key.RightShift => 0xFFE2,
            Key.LeftCtrl => 0xFFE3,
            Key.RightCtrl => 0xFFE4,
            Key.LeftAlt => 0xFFE9,
            Key.RightAlt => 0xFFEA,
            Key.CapsLock => 0xFFE5,
            Key.NumLock => 0xFF7F,
            Key.Scroll => 0xFF14,
            Key.LWin => 0xFFEB,
            Key.RWin => 0xFFEC,
            Key.Apps => 0xFF67,
            Key.PrintScreen => 0xFF61,
            Key.Pause => 0xFF13,
            _ => 0
        };
        // Zero marks an unmapped key, and null lets the caller treat it as text input.
        return value == 0 ? null : (KeySymbol)value;
    }

    // BMP plane rune values outside Latin-1 use X11's Unicode keysym form.
    public static KeySymbol UnicodeKey(int value) => value <= 0xFF
        ? (KeySymbol)value
        : (KeySymbol)(0x01000000 | value);
}
