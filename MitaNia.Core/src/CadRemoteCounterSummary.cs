/*
 * Condenses per-counter sample lists from a remote session into one comma-separated status line.
 * Describe reads each named counter through Average or Median, which skip counters that are
 * missing or empty. It then picks which transport's round-trip time and bandwidth to report and
 * ends with the sample count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MitaNia.Core;

/// <summary>
/// Turns the counters collected from a remote session into one status line.
/// </summary>
public static class CadRemoteCounterSummary
{
    // A bandwidth above this means no estimate has been made yet.
    const double NotMeasuredKbps = 100_000_000;

    public static string Describe(IReadOnlyDictionary<string, List<double>> samples)
    {
        var parts = new List<string>();
        // No frames in and none out is "idle", never a zero rate.
        bool idle = Average(samples, "in fps") is 0 && Average(samples, "out fps") is null or 0;
        if (idle) parts.Add("no frames reached the encoder (nothing changed for Remote Desktop, or its window was minimised or the screen locked)");
        else
        {
            Add("in fps", Average(samples, "in fps")); Add("out fps", Average(samples, "out fps"));
            Add("skipped server", Average(samples, "skipped server")); Add("skipped network", Average(samples, "skipped network"));
            Add("skipped client", Average(samples, "skipped client"));
            Add("encoding ms", Median(samples, "encoding ms")); Add("quality %", Median(samples, "quality %"));
            Add("compression", Median(samples, "compression"));
        }
        bool neverSent = !samples.ContainsKey("tcp sent") && !samples.ContainsKey("udp sent");
        double tcpSent = Average(samples, "tcp sent") ?? 0, udpSent = Average(samples, "udp sent") ?? 0;
        // When neither stream moves, prefer UDP if it was ever measured.
        bool transportIdle = !neverSent && Math.Max(tcpSent, udpSent) < 10_000;
        // When both streams sent under 10,000, the transport counts as idle. Otherwise the busier
        // stream wins, and a tie goes to UDP.
        string transport = neverSent ? "" : transportIdle
            ? (samples.ContainsKey("udp rtt") || samples.ContainsKey("udp bandwidth") ? "udp" : "tcp")
            : udpSent >= tcpSent ? "udp" : "tcp";
        if (transport.Length > 0)
        {
            parts.Add(transportIdle ? "transport idle" : "transport " + transport.ToUpperInvariant());
            Add("rtt ms", Median(samples, transport + " rtt"));
            if (Median(samples, transport + " bandwidth") is double bandwidth)
            {
                if (bandwidth > NotMeasuredKbps) parts.Add("bandwidth not measured yet");
                else Add("bandwidth Mbps", bandwidth / 1000);
            }
        }
        if (Average(samples, "sent") is double sent) Add("sent Mbps", sent / 1_000_000);
        if (Average(samples, "loss %") is double loss) Add("loss %", Math.Clamp(loss, 0, 100));
        if (Average(samples, "retransmitted %") is double retransmit) Add("retransmitted %", Math.Clamp(retransmit, 0, 100));
        // The sample count is the length of the longest counter list.
        int stepCount = samples.Count == 0 ? 0 : samples.Values.Max(v => v.Count);
        parts.Add(stepCount + " samples" + (stepCount < 2 ? " (too few to trust)" : ""));
        return string.Join(", ", parts);

        void Add(string label, double? value)
        {
            // Values print with at most one decimal and a dot separator; for example, 12.34 prints
            // as 12.3.
            if (value is double v) parts.Add(label + " " + v.ToString("0.#", CultureInfo.InvariantCulture));
        }
    }

    static double? Average(IReadOnlyDictionary<string, List<double>> a, string name)
        => a.TryGetValue(name, out var v) && v.Count > 0 ? v.Average() : null;

    /// <summary>
    /// For an even count, the two middle values are averaged; for example, [1, 3, 5, 7] gives 4.
    /// </summary>
    static double? Median(IReadOnlyDictionary<string, List<double>> a, string name)
    {
        if (!a.TryGetValue(name, out var v) || v.Count is 0) return null;
        var sorted = v.Order().ToList();
        return sorted.Count % 2 == 1 ? sorted[sorted.Count / 2] : (sorted[sorted.Count / 2 - 1] + sorted[sorted.Count / 2]) / 2;
    }
}
