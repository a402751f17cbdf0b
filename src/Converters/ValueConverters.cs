/*
 * Maps a LogRecord to a display color by comparing its reading with its own set point, in bands
 * around that set point, with one converter for temperature and one for humidity. Any value that
 * is not a LogRecord gets gray. Colors are chosen from SkiaSharp's named colors and rebuilt as
 * MAUI colors channel by channel. Two small binding helpers invert a bool and test a string for
 * visible text. Every converter here works one way only, except the bool inverter, whose reverse
 * is the same negation.
 */
using System;
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using SkiaSharp;
using Privelor.Models;                         // <-- onde está LogRecord

namespace Privelor.Converters
{
    /// converte LogRecord -> Color (temperatura)
    public class TemperaturaCorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
                              object parameter, CultureInfo culture)
        {
            if (value is LogRecord r)
            {
                float t = r.Temperature;
                float setp = r.TemperatureSetPoint;
                // The bands are tested top-down and the first match wins. Edges below the set
                // point are strict and edges above it are inclusive. Example: with a set point of
                // 37.5, a reading of 36.9 is not under 36.4 or 36.7 but is under 37.0, so it is
                // LightBlue; a reading of 38.0 meets 38.0 ≤ 38.0, so it is Green.
                SKColor c = t < setp - 1.1f ? SKColors.Blue :
                            t < setp - 0.8f ? SKColors.Cyan :
                            t < setp - 0.5f ? SKColors.LightBlue :
                            t <= setp + 0.5f ? SKColors.Green :
                            t <= setp + 0.8f ? SKColors.Yellow :
                            t <= setp + 1.1f ? SKColors.Orange :
                                               SKColors.Red;
                return
                    Microsoft.Maui.Graphics.Color.FromRgba(c.Red, c.Green, c.Blue, c.Alpha);
            }
            return Microsoft.Maui.Graphics.Colors.Gray;
        }

        public object ConvertBack(object value, Type t, object p, CultureInfo c)
            => throw new NotSupportedException();
    }

    /// converte LogRecord -> Color (umidade)
    public class UmidadeCorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
                              object parameter, CultureInfo culture)
        {
            if (value is LogRecord r)
            {
                float h = r.Humidity;
                float setp = r.HumiditySetPoint;
                // There is a single ±5.1 band around the set point. Example: with a set point of
                // 60, a reading of 54 is under 54.9, so it is Cyan; 65 is at most 65.1, so it is
                // Green; 66 is Red.
                SKColor c = h < setp - 5.1f ? SKColors.Cyan :
                            h <= setp + 5.1f ? SKColors.Green :
                                               SKColors.Red;
                return
                    Microsoft.Maui.Graphics.Color.FromRgba(c.Red, c.Green, c.Blue, c.Alpha);
            }
            return Microsoft.Maui.Graphics.Colors.Gray;
        }

        public object ConvertBack(object value, Type t, object p, CultureInfo c)
            => throw new NotSupportedException();
    }

    // ────────── converters de estilo ──────────
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
            => value is bool b ? !b : value;
        public object ConvertBack(object value, Type t, object p, CultureInfo c)
            => value is bool b ? !b : value;
    }

    public class StringNotNullOrEmptyConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
            => value is string s && !string.IsNullOrWhiteSpace(s);

        public object ConvertBack(object value, Type t, object p, CultureInfo c)
            => throw new NotSupportedException();
    }
}
