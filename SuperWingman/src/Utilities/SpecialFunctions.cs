using System;

namespace SuperWingman.Utilities
{
    public class SpecialFunctions
    {
        /// <summary>
        /// Maps value linearly from the input range to the output range, e.g. 5 in 0..10 to 0..100
        /// gives 50. Equal inpMin and inpMax make the integer range zero, so the float division
        /// gives infinity or NaN.
        /// </summary>
        public static float MapValues(int inpMin, int inpMax, int outMin, int outMax, float value)
        {
            var inpRange = inpMax - inpMin;
            var outRange = outMax - outMin;

            //throw exception if value is out of bounds
            if (value > inpMax || value < inpMin)
            {
                throw new ArgumentOutOfRangeException("Input value \"" + value.ToString() + "\" is out of the specified input range.");
            }

            //use algorithm to map inputValue to outputValue
            //this works by enforcing the scale between both number thresholds 
            //is the same for both input and output. 
            value -= inpMin;
            // inpRange is an int here, so the division is done in float because value is a float.
            value /= inpRange;
            return ((value * outRange) + outMin);
        }

        /// <summary>
        /// Same mapping with a float input range; values outside the range throw instead of being
        /// clamped.
        /// </summary>
        public static float MapValues(float inpMin, float inpMax, int outMin, int outMax, float value)
        {
            var inpRange = inpMax - inpMin;
            var outRange = outMax - outMin;

            //throw exception if value is out of bounds
            if (value > inpMax || value < inpMin)
            {
                throw new ArgumentOutOfRangeException("Input value \"" + value.ToString() + "\" is out of the specified input range.");
            }

            //use algorithm to map inputValue to outputValue
            //this works by enforcing the scale between both number thresholds 
            //is the same for both input and output. 
            value -= inpMin;
            value /= inpRange;
            return ((value * outRange) + outMin);
        }
    }
}
