/*
 * Plain value types for colour results: chromaticity coordinates, a CCT with duv, a set of CRI
 * values, day-event and algorithm enums, and the handler signature that reports a new CCT with its
 * time and day event.
 */
using System;

namespace Evvarix.Helpers 
{
    /// <summary>
    /// CIE chromaticity x, y; z = 1 - x - y.
    /// </summary>
    [Serializable]
    public struct CIECoords
    {
        public double x, y, z;

        public CIECoords(double _x, double _y)
        {
            x = _x;
            y = _y;
            // z is only computed here, so setting x or y later leaves z stale.
            z = 1.0 - _x - _y;
        }
    }
    public struct CCTDuv
    {
        public double CCT, duv;
    }
    public struct CRI
    {
        public double CommonCRI,CRI1, CRI2, CRI3, CRI4, CRI5, CRI6, CRI7, CRI8,  CRI9,  CRI10, CRI11, CRI12, CRI13, CRI14,CRI15,CRI16;
    }
    public enum DaySpecialEvent
    {
        NONE, MIDNIGHT, SUNRISE, SUNSET, NOON
    }
    public enum DTAlgorithm
    {
        SUNHEIGHT, EVVARIX
    }
    public delegate void DaytimeCycleNewCCTEventHandler(object sender, int CCT, DateTime ActualTime, DaySpecialEvent dayEvent);
}
