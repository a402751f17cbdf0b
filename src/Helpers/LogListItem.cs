/*
 * Defines the two row types of a log list, which share a timestamp. One wraps a stored reading and
 * takes the reading's time. The other marks a stretch with no readings and renders its length as
 * Portuguese text.
 */
using System;
using Privelor.Models;
using Microsoft.Maui.Controls;

namespace Privelor.Helpers
{
    // Classe base
    public abstract class LogListItem
    {
        public DateTime Timestamp { get; }
        protected LogListItem(DateTime ts) => Timestamp = ts;
    }

    // item que envolve um LogRecord (modelo preexistente)
    public class LogRecordItem : LogListItem
    {
        public Models.LogRecord Record { get; }
        public LogRecordItem(Models.LogRecord r) : base(r.Timestamp)
            => Record = r;
    }

    // item que diz “não recebi logs entre X e Y”
    public class GapItem : LogListItem
    {
        public TimeSpan Gap { get; }
        /// <summary>
        /// Picks a band by the total length, then shows only the two largest components; months are
        /// 30-day blocks and years are 365-day blocks. Example: 1 day 5 h gives "1d 5h", and 45
        /// days gives "1 mês(es)".
        /// </summary>
        public string GapFormatado =>
            Gap.TotalMinutes < 1
                ? "Intervalo inferior a 1 minuto"
                : Gap.TotalHours < 1
                    ? $"Intervalo sem log: {Gap.Minutes} min"
                    : Gap.TotalDays < 1
                        ? $"Intervalo sem log: {Gap.Hours}h {Gap.Minutes}m"
                        : Gap.TotalDays < 30
                            ? $"Intervalo sem log: {Gap.Days}d {Gap.Hours}h"
                            : Gap.TotalDays < 365
                                ? $"Intervalo sem log: {(int)(Gap.TotalDays / 30)} mês(es)"
                                : $"Intervalo sem log: {(int)(Gap.TotalDays / 365)} ano(s)";

        /// <summary>
        /// The gap row takes the timestamp passed as nextTs, not the moment the gap started.
        /// </summary>
        public GapItem(TimeSpan gap, DateTime nextTs) : base(nextTs)
            => Gap = gap;
    }
}
