using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace SapAddOnsLauncher
{
    /// <summary>
    /// Logical pixels (96 DPI) to device pixels. Windows uses Control.LogicalToDeviceUnits; Mono's
    /// Windows Forms lacks it (and DeviceDpi, .NET 4.7 APIs), so there the screen's DPI is read from
    /// the control's Graphics. The Windows call sits in its own method, which Mono never compiles.
    /// </summary>
    static class Dpi
    {
        static readonly bool Mono = Type.GetType("Mono.Runtime") != null;

        public static int Scale(Control control, int value)
        {
            return Mono ? FromGraphics(control, value) : FromDevice(control, value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static int FromDevice(Control control, int value) { return control.LogicalToDeviceUnits(value); }

        // Read once: Mono does not follow DPI changes.
        static float _screenDpi;

        static int FromGraphics(Control control, int value)
        {
            if (_screenDpi == 0)
                using (Graphics graphics = control.CreateGraphics())
                    _screenDpi = graphics.DpiX;
            return (int)Math.Round(value * _screenDpi / 96f);
        }
    }
}
