/*
 * Turns a Unix time in seconds into an elapsed-time status line and a color: green-yellow under a
 * minute, orange under an hour, and red beyond that. The timestamp is converted to local time and
 * compared with the local clock. Each unit is floored, and the smaller remainder is derived from
 * it.
 */
using System;
using Microsoft.Maui.Graphics;

namespace Privelor.Helpers
{
    public static class TimeAgoHelper
    {
        public static (string text, Color color) FormatTimeAgo(long lastTimestampSeconds)
        {
            var now = DateTime.Now;
            var dt = DateTimeOffset.FromUnixTimeSeconds(lastTimestampSeconds)
                                  .LocalDateTime;
            var diff = now - dt;

            int totalSeconds = (int)Math.Floor(diff.TotalSeconds);
            int totalMinutes = (int)Math.Floor(diff.TotalMinutes);
            int totalHours = (int)Math.Floor(diff.TotalHours);
            int totalDays = (int)Math.Floor(diff.TotalDays);

            string txt;
            Color col;

            // A timestamp in the future gives a negative count and still falls into this branch.
            if (totalSeconds < 60)
            {
                txt = $"Conectado via Wi-Fi – Há {totalSeconds}s";
                col = Microsoft.Maui.Graphics.Colors.GreenYellow;
            }
            else if (totalMinutes < 60)
            {
                int m = totalMinutes;
                // Example: 754 s floors to 12 m, and 754 − 720 = 34, which gives "12m 34s".
                int s = totalSeconds - (m * 60);
                txt = $"Conectado via Wi-Fi – Há {m}m {TwoDigits(s)}s";
                col = Microsoft.Maui.Graphics.Colors.Orange;
            }
            else if (totalHours < 24)
            {
                int h = totalHours;
                int m = totalMinutes - (h * 60);
                txt = $"Conectado via Wi-Fi – Há {h}h {TwoDigits(m)}m";
                col = Microsoft.Maui.Graphics.Colors.Red;
            }
            else
            {
                int d = totalDays;
                // Example: 50 h floors to 2 d, and 50 − 48 = 2, which gives "2d 02h".
                int h = totalHours - (d * 24);
                txt = $"Conectado via Wi-Fi – Há {d}d {TwoDigits(h)}h";
                col = Microsoft.Maui.Graphics.Colors.Red;
            }

            return (txt, col);
        }

        /// <summary>
        /// Pads to at least two digits; for example, 7 becomes "07".
        /// </summary>
        internal static string TwoDigits(int v) => v.ToString("D2");
    }
}
