/*
 * Pairs a numeric value with a DateTime, both public mutable fields.
 */
using System;

namespace HeartRatePlusII
{
    public class Frame
    {
        public Frame(double val, DateTime time)
        {
            value = val;
            timeStamp = time;
        }
        public double value;
        public DateTime timeStamp;
    }
}
