/*
 * Simulates a three-channel module's colour output from its memory map. Calculate derives each
 * channel's tristimulus values at the input temperature and solves for channel gains that mix to
 * the target chromaticity, or takes the gains from RGB input. It then scales the gains down to
 * meet the lumen and power limits and reports flux, power, shares, the mixed tristimulus and each
 * channel's chromaticity (Eck). CheckInTriangle takes those chromaticities as a triangle and, for
 * a colour outside it, moves the colour along a line toward a fixed point until it meets an edge.
 */
using Evvarix.Helpers;
using Evvarix.MemoryMap;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Timers;

namespace Evvarix.MemoryMap
{
    /// <summary>
    /// Input to Calculate; mode selects whether cie (set directly or from CCT) or RGB sets the
    /// gains.
    /// </summary>
    public struct RALTETRAInputData
    {
        public int ModuleNr;
        public int SerialNr;
        public ComputingMode mode;
        private double _CCT;
        public double CCT
        {
            // Setting CCT overwrites cie with the 2° observer chromaticity, so in XY mode cie must
            // be assigned after CCT, not before.
            set { _CCT = value; cie = Photometric.CCT2xy(_CCT, Observer.O2deg); }
            get { return _CCT; }
        }
        public CIECoords cie;
        public double Temperature;
        public double Brightness;
        /// <summary>
        /// Read only in RGB mode, where it needs at least three entries.
        /// </summary>
        public byte[] RGB;
        /// <summary>
        /// A value of zero or less turns off the matching scaling step in Calculate.
        /// </summary>
        public double LumenLimit;
        public double PowerLimit;
    }

    public static class RALTETRASimulatorCalculation
    {
        /// <summary>
        /// Returns true on completion and rethrows any exception; whether the result is usable is
        /// reported in _out.valid. It expects _mm.ChannelCount of at most 3, because the working
        /// arrays hold three entries, and the mixing formulas read channels 0–2 whatever the count.
        /// </summary>
        public static bool Calculate(RALTETRAInputData _in, out RALTETRAOutputData _out, MMPILEDData _mm)
        {
            bool retVal = false;
            try
            {
                _out.TotalFlux = 0;
                _out.TotalPower = 0;
                _out.Tri.X = _out.Tri.Y = _out.Tri.Z = 0;
                _out.channeldata = new ChannelData[3];
                for (int i = 0; i < 3; i++)
                {
                    _out.channeldata[i].LEDType = (LEDTypeColours)i;
                    _out.channeldata[i].flux = 0;
                    _out.channeldata[i].fluxpercent = 0;
                    _out.channeldata[i].gain = 0;
                    _out.channeldata[i].power = 0;
                }
                _out.valid = false;
                /* get data from memory map
                 */

                Tristimulus[] DriftXYZ = new Tristimulus[3];  /* the read only values according to temperature */
                Tristimulus[] DriftTC = new Tristimulus[3];  /* the read only values according to temperature */

                for (int i = 0; i < _mm.ChannelCount; i++)
                {
                    // Channel tristimulus at temperature zero: X and Z are scaled by XNorm/8 and
                    // ZNorm/8, and Y is used raw, so dX 1000 with XNorm 8 gives X 1000.
                    DriftTC[i].X = _mm.ChannelOpticalParams[i].dX * _mm.XNorm / 8;
                    DriftTC[i].Y = _mm.ChannelOpticalParams[i].dY;
                    DriftTC[i].Z = _mm.ChannelOpticalParams[i].dZ * _mm.ZNorm / 8;
                    
                    // Temperature slopes use the same scaling divided by −16, so kY 32 gives −2
                    // per unit of Temperature.
                    DriftXYZ[i].X = _mm.ChannelOpticalParams[i].kX * _mm.XNorm / 8 / -16.0;
                    DriftXYZ[i].Y = _mm.ChannelOpticalParams[i].kY / -16.0;
                    DriftXYZ[i].Z = _mm.ChannelOpticalParams[i].kZ * _mm.ZNorm / 8 / -16.0;
                    
                }

                /*
                 * calculate the fluxes of the three channels
                 */
                Tristimulus[] chL = new Tristimulus[3];  /* the chromatic coordinates of the three colours */

                for (int i = 0; i < _mm.ChannelCount; i++)
                {
                    // Linear drift: Y 1000 with slope −2 at Temperature 25 gives 950.
                    chL[i].X = DriftXYZ[i].X * _in.Temperature + DriftTC[i].X;
                    chL[i].Y = DriftXYZ[i].Y * _in.Temperature + DriftTC[i].Y;
                    chL[i].Z = DriftXYZ[i].Z * _in.Temperature + DriftTC[i].Z;
                }

                _out.Eck = new CIECoords[] { new CIECoords(0, 0), new CIECoords(0, 0), new CIECoords(0, 0) };

                for (int i = 0; i < _mm.ChannelCount; i++)
                {
                    // Normalising gives each channel's chromaticity; its x, y and z sum to 1, and
                    // these become the triangle corners.
                    double temp = chL[i].X + chL[i].Y + chL[i].Z;
                    _out.Eck[i].x = chL[i].X / temp;
                    _out.Eck[i].y = chL[i].Y / temp;
                    _out.Eck[i].z = chL[i].Z / temp;
                }


                for (int i = 0; i < _mm.ChannelCount; i++)
                {
                    // Y is rescaled by XNorm/65536, then X and Z are rebuilt from the chromaticity
                    // so all three share that scale.
                    chL[i].Y = chL[i].Y * _mm.XNorm / 65536.0; /* X norm * luminous flux corresponding to 0xffff */
                    chL[i].X = _out.Eck[i].x * chL[i].Y / _out.Eck[i].y;
                    chL[i].Z = (1 - _out.Eck[i].x - _out.Eck[i].y) * chL[i].Y / _out.Eck[i].y;
                }

                // This recomputes cie on the local copy; _in is a struct passed by value, so the
                // caller's data is unchanged.
                if (_in.mode == ComputingMode.CCT)
                {
                    _in.cie = Photometric.CCT2xy(_in.CCT, Observer.O2deg);
                }

                double maxGain = 0;

                // Gain 0 starts at 1, and gains 1 and 2 are solved in closed form so that the mix
                // has chromaticity cie. Both are linear in gain 0, so dividing gain 0 by the
                // larger of them brings that one to 1: gains 2.0 and 0.5 make gain 0 equal 0.5 and
                // yield 1.0 and 0.25. The loop ends once neither exceeds 1, including when both
                // are negative.
                if (_in.mode == ComputingMode.CCT || _in.mode == ComputingMode.XY)
                {
                    _out.channeldata[0].gain = 1.0;
                    do
                    {
                        _out.channeldata[1].gain = (-1 * _out.channeldata[0].gain * ((chL[0].X * chL[2].Y - chL[2].X * chL[0].Y - chL[0].Y * chL[2].Z + chL[2].Y * chL[0].Z) * _in.cie.x + (chL[0].X * (chL[2].Y + chL[2].Z) - chL[2].X * (chL[0].Y + chL[0].Z)) * _in.cie.y - chL[0].X * chL[2].Y + chL[2].X * chL[0].Y)) / ((chL[1].X * chL[2].Y - chL[2].X * chL[1].Y - chL[1].Y * chL[2].Z + chL[2].Y * chL[1].Z) * _in.cie.x + (chL[1].X * (chL[2].Y + chL[2].Z) - chL[2].X * (chL[1].Y + chL[1].Z)) * _in.cie.y - chL[1].X * chL[2].Y + chL[2].X * chL[1].Y);
                        _out.channeldata[2].gain = -1 * ((_out.channeldata[1].gain * (chL[1].X + chL[1].Y + chL[1].Z) + _out.channeldata[0].gain * (chL[0].X + chL[0].Y + chL[0].Z)) * _in.cie.x - _out.channeldata[1].gain * chL[1].X - _out.channeldata[0].gain * chL[0].X) / ((chL[2].X + chL[2].Y + chL[2].Z) * _in.cie.x - chL[2].X);

                        if (_out.channeldata[1].gain > _out.channeldata[2].gain)
                            maxGain = _out.channeldata[1].gain;
                        else
                            maxGain = _out.channeldata[2].gain;

                        if (maxGain > 1.0)
                        {
                            _out.channeldata[0].gain = (_out.channeldata[0].gain / maxGain);
                        }

                    } while (maxGain > 1.0);
                }
                else if (_in.mode == ComputingMode.RGB)
                {
                    
                    // Entries 1, 2 and 0 set the gains of channels 0, 1 and 2 as fractions of 255,
                    // so 128 gives about 0.502.
                    _out.channeldata[0].gain = (double)(_in.RGB[1]) / 255;
                    _out.channeldata[1].gain = (double)(_in.RGB[2]) / 255;
                    _out.channeldata[2].gain = (double)(_in.RGB[0]) / 255;
                }

                for (int i = 0; i < _mm.ChannelCount; i++)
                {
                    _out.channeldata[i].flux = chL[i].Y * _out.channeldata[i].gain;
                    _out.TotalFlux += (float)_out.channeldata[i].flux;
                }

                // When the total flux exceeds LumenLimit, every gain is scaled by the same factor:
                // 1200 against a limit of 900 multiplies each gain by 0.75.
                double lumenFactor = 0;

                if (_in.LumenLimit > 0)
                {
                    if (_out.TotalFlux > _in.LumenLimit && _out.TotalFlux != _in.LumenLimit)
                    {
                        lumenFactor = _in.LumenLimit / _out.TotalFlux;
                        for (int i = 0; i < _mm.ChannelCount; i++)
                        {
                            _out.channeldata[i].gain *= lumenFactor;
                        }
                    }

                }

                // Power is the rated channel power times the gain that is already limited by
                // lumens, so the power step can only lower gains further.
                for (int i = 0; i < _mm.ChannelCount; i++)
                {
                    _out.channeldata[i].power = _mm.ChannelDriveParams[i].Power * _out.channeldata[i].gain;
                    _out.TotalPower += (float)_out.channeldata[i].power;
                }

                lumenFactor = 0;

                // Here the factor is PowerLimit/TotalPower. Because it only lowers gains, the
                // lumen limit met before stays met.
                if (_in.PowerLimit > 0)
                {
                    if (_out.TotalPower > _in.PowerLimit && _out.TotalPower != _in.PowerLimit)
                    {
                        lumenFactor = _in.PowerLimit / _out.TotalPower;

                        for (int i = 0; i < _mm.ChannelCount; i++)
                        {
                            _out.channeldata[i].gain *= lumenFactor;
                        }
                    }
                }

                // Flux and power totals are rebuilt from the final gains, since both limit steps
                // changed the gains without updating them.
                _out.TotalPower = 0;
                _out.TotalFlux = 0;

                for (int i = 0; i < _mm.ChannelCount; i++)
                {
                    _out.channeldata[i].flux = chL[i].Y * _out.channeldata[i].gain;
                    _out.TotalFlux += (float)_out.channeldata[i].flux;

                    _out.channeldata[i].power = _mm.ChannelDriveParams[i].Power * _out.channeldata[i].gain;
                    _out.TotalPower += (float)_out.channeldata[i].power;
                }

                // Shares are fractions of 1, not percent, and stay 0 unless the total flux is
                // positive.
                if (_out.TotalFlux > 0)
                {
                    for (int i = 0; i < _mm.ChannelCount; i++)
                    {
                        _out.channeldata[i].fluxpercent = (_out.channeldata[i].flux / _out.TotalFlux);
                    }
                }

                // The mixed tristimulus always combines channels 0–2.
                _out.Tri.X = _out.channeldata[0].gain * chL[0].X + _out.channeldata[1].gain * chL[1].X + _out.channeldata[2].gain * chL[2].X;
                _out.Tri.Y = _out.channeldata[0].gain * chL[0].Y + _out.channeldata[1].gain * chL[1].Y + _out.channeldata[2].gain * chL[2].Y;
                _out.Tri.Z = _out.channeldata[0].gain * chL[0].Z + _out.channeldata[1].gain * chL[1].Z + _out.channeldata[2].gain * chL[2].Z;

                // Any negative gain marks the result invalid; all other output fields are still
                // filled.
                if (_out.channeldata[0].gain < 0.0 || _out.channeldata[1].gain < 0.0 || _out.channeldata[2].gain < 0.0)
                {
                    _out.valid = false;
                }
                else
                {
                    _out.valid = true;
                }

                retVal = true;
            }
            catch (Exception)
            {
                throw;
            }
            return retVal;
        }


        /// <summary>
        /// Returns true with newCie equal to cie when the point is inside the triangle. Otherwise
        /// it returns false, and newCie becomes the first crossing of the segment from cie to
        /// (0.3333, 0.3333) with an edge, tested in the order 0–1, 1–2, 2–0. If no edge crosses, or
        /// anything throws (for example fewer than three corners), newCie stays equal to cie and
        /// the result is false.
        /// </summary>
        public static bool CheckInTriangle(CIECoords cie, CIECoords[] eckCoords, out CIECoords newCie)
        {
            bool inTriangle = true;
            newCie = new CIECoords(cie.x, cie.y);

            try
            {
                if (!Photometric.PointInTriangle2(cie, eckCoords[0], eckCoords[1], eckCoords[2]))
                {
                    inTriangle = false;

                    Vector intersectVector;

                    /* Line from CIE to middle point of triangle */
                    Vector l1v = new Vector(cie.x, cie.y);
                    // The segment from cie to this fixed point is the one tested against each edge
                    // below.
                    Vector l1p = new Vector(0.3333, 0.3333);
                    
                    Vector l2Start;
                    Vector l2End;

                    /*
                     * Find out, which side of the triangle does the line from CIE to middle point of triangle
                     * intersect with
                     */

                    l2Start = new Vector(eckCoords[0].x, eckCoords[0].y);
                    l2End = new Vector(eckCoords[1].x, eckCoords[1].y);

                    // On the first edge that intersects, newCie takes the crossing point and the
                    // method returns false at once.
                    if (LineSegment.LineSegementsIntersect(l1v, l1p, l2Start, l2End, out intersectVector, false))
                    {
                        /* set new CIE coordinates */
                        newCie.x = intersectVector.X;
                        newCie.y = intersectVector.Y;
                        return inTriangle;
                    }

                    l2Start = new Vector(eckCoords[1].x, eckCoords[1].y);
                    l2End = new Vector(eckCoords[2].x, eckCoords[2].y);

                    if (LineSegment.LineSegementsIntersect(l1v, l1p, l2Start, l2End, out intersectVector, false))
                    {
                        /* set new CIE coordinates */
                        newCie.x = intersectVector.X;
                        newCie.y = intersectVector.Y;
                        return inTriangle;
                    }

                    l2Start = new Vector(eckCoords[2].x, eckCoords[2].y);
                    l2End = new Vector(eckCoords[0].x, eckCoords[0].y);

                    if (LineSegment.LineSegementsIntersect(l1v, l1p, l2Start, l2End, out intersectVector, false))
                    {
                        /* set new CIE coordinates */
                        newCie.x = intersectVector.X;
                        newCie.y = intersectVector.Y;
                        return inTriangle;
                    }

                }
            }
            catch
            {
                inTriangle = false;
            }

            return inTriangle;
        }
    }
}
