using System;

namespace Evvarix.Helpers
{
    /// <summary>
    /// RGB colour, one byte per channel (0..255).
    /// </summary>
    [Serializable]
    public struct RGB
    {
        public byte r, g, b;

        public RGB(byte _r, byte _g, byte _b)
        {
            r = _r;
            g = _g;
            b = _b;
        }

        /// <summary>
        /// Channel by index: 0 red, 1 green, 2 blue.
        /// </summary>
        public byte this[int i]
        {
            get
            {
                switch (i)
                {
                    case 0: return r;
                    case 1: return g;
                    case 2: return b;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }

        public byte[] ToArray()
        {
            return new byte[] { r, g, b };
        }
    }

    /// <summary>
    /// CIE tristimulus values X, Y, Z.
    /// </summary>
    [Serializable]
    public struct Tristimulus
    {
        public double X, Y, Z;

        public Tristimulus(double _x, double _y, double _z)
        {
            X = _x;
            Y = _y;
            Z = _z;
        }
    }

    /// <summary>
    /// Hue in degrees (0..360), saturation and value (0..1).
    /// </summary>
    [Serializable]
    public struct HSV
    {
        public double H_Degree, s, v;

        public HSV(double _h, double _s, double _v)
        {
            H_Degree = _h;
            s = _s;
            v = _v;
        }
    }
}
