/*
 * Holds the last known colour state of one DT8 lamp, kept by address. The Mirek and CCT properties
 * stay reciprocal, and the other colour, level and fade fields are plain values.
 */
using System;

namespace BelvaBex
{
    public struct DT8LampState
    {
        public UInt32 address;
        public ColorStatus state;
        private int _Mirek;
        private int _CCT;
        public int Mirek
        {
            get { return _Mirek; }
            // The setter also derives CCT as 1000000 / Mirek in integer division, so 250 gives
            // 4000 and 370 gives 2702; zero or a negative value sets CCT to 0. The CCT setter
            // below works the same way in reverse.
            set { _Mirek = value; if (_Mirek > 0) { _CCT = 1000000 / _Mirek; } else { _CCT = 0; } }
        }
        public int CCT
        {
            get { return _CCT; }
            set { _CCT = value; if (_CCT > 0) { _Mirek = 1000000 / _CCT; } else { _Mirek = 0; } }
        }
        public int Level;
        public int x;
        public int y;
        public int r;
        public int g;
        public int b;
        public int fadetime;

        public DT8LampState(UInt32 _address)
        {
            address = _address;
            state = ColorStatus.NONE;
            _Mirek = 0;
            _CCT = 0;
            this.Level = 0;
            this.x = 0;
            this.y = 0;
            this.r = 0;
            this.g = 0;
            this.b = 0;
            this.fadetime = 0;
        }

    }
}
