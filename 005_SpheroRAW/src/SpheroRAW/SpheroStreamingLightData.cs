using System;
using System.Linq;

namespace SpheroRAW
{
    /// <summary>
    /// This struct contains all sensordata, Sphero sends back from streaming mode
    /// </summary>
    public struct SpheroStreamingLightData
    {
        // thresholds for handling sphero sensors
        private const int MAX_DELTA_BRIGHTNESS =                20;
        private const int MAX_DELTA_CCT =                       200;
        private const int MAX_DELTA_DEGREE_CCT =                100; // zB um sphero um die Mittelachsedrehen (lampe mitdrehen)
        private const int MAX_DELTA_DEGREE_BRIGHTNESS =         80; // zB um sphero um die Mittelachsedrehen (lampe mitdrehen)
        private const int SHAKE_THRESHOLD =                     2000;
        


        // data received
        public SpheroStreamingData s;

        public bool isShaked;


        // constructor
        public SpheroStreamingLightData(SpheroStreamingData _s)
        {
            isShaked = false;

            s = _s;

            // 4096 is subtracted from the magnitude of acceleration, so the ball at rest scores
            // about zero; a shake needs a magnitude above 6096.
            isShaked = (int)Math.Sqrt(
                    s.AccelerationX * s.AccelerationX +
                    s.AccelerationY * s.AccelerationY +
                    s.AccelerationZ * s.AccelerationZ) - 4096 > SHAKE_THRESHOLD;
        }

        /// <summary>
        /// calculates brightness change based on the current Sphero roll angle 
        /// </summary>
        /// <returns></returns>
        public int ToDeltaBrigthness()
        {
            // Brightness CHANGES 
            int deltaBrightness = 0;
            // Angles past 80 degrees either way give the full step of 255 up or down.
            if (s.IMURollAngle > MAX_DELTA_DEGREE_BRIGHTNESS)
                deltaBrightness = 255; // MAX UP 
            else if (s.IMURollAngle < -MAX_DELTA_DEGREE_BRIGHTNESS) // IMU in DEG
                deltaBrightness = -255; // MAX DOWN
            else
            {
                // Between -80 and 80 the step is a quarter of the angle: 40 degrees gives 10, and
                // the cast truncates 3 degrees to 0.
                deltaBrightness = (int)(0.25f * s.IMURollAngle);
            }

            return deltaBrightness;
        }


        /// <summary>
        /// calculates Color Temperature change in Kelvin based on the current Sphero pitch angle 
        /// </summary>
        /// <returns></returns>
        public int toDeltaCCT()
        {
            int deltaCCT = 0;
            // Pitch past 100 degrees either way gives the full 4500 K step; tilting forward lowers
            // the colour temperature.
            if (s.IMUPitchAngle > MAX_DELTA_DEGREE_CCT)
                deltaCCT = -45 * 100; // MAX DOWN um 4500K
            else if (s.IMUPitchAngle < -MAX_DELTA_DEGREE_CCT)
                deltaCCT = 45 * 100; // MAX UP um 4500K
            else {
                // Inside the range the step is twice the pitch with its sign flipped: 37 degrees
                // gives -74.
                deltaCCT = -1 * (2 * s.IMUPitchAngle);

                // Steps under 10 K are dropped so small wobbles leave the colour unchanged.
                if (Math.Abs(deltaCCT) < 10)
                    deltaCCT = 0;

                // Integer division rounds toward zero to a multiple of 10, so -74 becomes -70.
                deltaCCT = (deltaCCT / 10) * 10;
            }

            return deltaCCT;
        }

    }
}
