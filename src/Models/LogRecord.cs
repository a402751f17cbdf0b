/*
 * One sensor reading, with its time, temperature and humidity and the set points the color
 * converters compare it against.
 */
using System;

namespace Privelor.Models
{
    public class LogRecord
    {
        public DateTime Timestamp { get; set; }
        public float Temperature { get; set; }
        public float Humidity { get; set; }
        public float TemperatureSetPoint { get; set; }
        public float HumiditySetPoint { get; set; }
    }
}
