using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Evvarix.Helpers
{
    /// <summary>
    /// Sets the screen's white point through the display's gamma ramp (gdi32), so the monitor can
    /// follow the lights' colour temperature. The ramp found before the first change is kept for
    /// Restore.
    /// </summary>
    public static class MyMonitor
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct RAMP
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public ushort[] Red;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public ushort[] Green;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public ushort[] Blue;
        }

        [DllImport("gdi32.dll")]
        private static extern bool SetDeviceGammaRamp(IntPtr hDC, ref RAMP lpRamp);

        [DllImport("gdi32.dll")]
        private static extern bool GetDeviceGammaRamp(IntPtr hDC, ref RAMP lpRamp);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        private static RAMP _savedRamp;

        private static RAMP NewRamp()
        {
            return new RAMP { Red = new ushort[256], Green = new ushort[256], Blue = new ushort[256] };
        }

        /// <summary>
        /// True once the ramp has been changed and not restored.
        /// </summary>
        public static bool isActive { get; private set; }

        /// <summary>
        /// White point of a Planckian radiator of cct kelvin, dimmed to brightness (0..255).
        /// </summary>
        public static void SetCCTBrightness(int cct, int brightness)
        {
            // xy of the locus -> XYZ with Y = 1 -> linear sRGB, scaled so the strongest channel is 1
            CIECoords xy = Photometric.CCT2xy(cct, Observer.O2deg);
            double X = xy.x / xy.y, Z = (1 - xy.x - xy.y) / xy.y;
            double[] gain = {
                3.2406 * X - 1.5372 - 0.4986 * Z,
                -0.9689 * X + 1.8758 + 0.0415 * Z,
                0.0557 * X - 0.2040 + 1.0570 * Z };
            double max = Math.Max(gain[0], Math.Max(gain[1], gain[2]));
            for (int c = 0; c < 3; c++)
                // the ramp works on gamma-encoded values
                gain[c] = Math.Pow(Math.Max(0, gain[c]) / max, 1 / 2.2) * Math.Max(0, Math.Min(255, brightness)) / 255.0;

            RAMP ramp = NewRamp();
            for (int i = 0; i < 256; i++)
            {
                ramp.Red[i] = (ushort)(i * 257 * gain[0]);
                ramp.Green[i] = (ushort)(i * 257 * gain[1]);
                ramp.Blue[i] = (ushort)(i * 257 * gain[2]);
            }
            IntPtr hdc = GetDC(IntPtr.Zero);
            try
            {
                if (!isActive)
                {
                    _savedRamp = NewRamp();
                    if (!GetDeviceGammaRamp(hdc, ref _savedRamp))
                        return;
                }
                if (SetDeviceGammaRamp(hdc, ref ramp))
                    isActive = true;
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, hdc);
            }
        }

        /// <summary>
        /// Writes back the ramp found before the first change.
        /// </summary>
        public static void Restore()
        {
            if (!isActive)
                return;
            IntPtr hdc = GetDC(IntPtr.Zero);
            try
            {
                SetDeviceGammaRamp(hdc, ref _savedRamp);
                isActive = false;
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, hdc);
            }
        }

        /// <summary>
        /// f.lux also sets the gamma ramp; both at once fight over the screen.
        /// </summary>
        public static bool isfluxRunning()
        {
            return Process.GetProcessesByName("flux").Length > 0;
        }
    }
}
