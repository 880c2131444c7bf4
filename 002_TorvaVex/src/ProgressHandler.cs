using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvaVex
{
    /// <summary>
    /// One progress report: the percentage reached, its text and, where a caller sets it, the
    /// command type.
    /// </summary>
    public class ProgressArg
    {
        public double ProgressPercentage { get; set; }
        public double Percent { get { return ProgressPercentage; } }
        public string PercentDescription { get; set; }
        public Enum CmdType { get; set; }

        public ProgressArg(string description) : this(0, description) { }

        public ProgressArg(int percent, string description)
        {
            ProgressPercentage = percent;
            PercentDescription = description;
        }

        public ProgressArg(int percent, string description, Enum cmdType) : this(percent, description)
        {
            CmdType = cmdType;
        }
    }

    /// <summary>
    /// Turns the steps of a job into a percentage. Reset divides the bar into equal steps, Split
    /// and SplitByCountPlusInit divide the step now running into weighted parts, and each Report
    /// completes the next part and hands the new percentage to the callback.
    /// </summary>
    public class ProgressHandler
    {
        private readonly Action<ProgressArg> handler;
        private readonly object sync = new object();
        // Ends of the parts still to complete, ascending, in percent.
        private List<double> ends = new List<double>();
        private double current;
        private string completeText = "";

        public event Action<ProgressArg> ProgressUpdated;

        public ProgressHandler() { }

        public ProgressHandler(Action<ProgressArg> handler)
        {
            this.handler = handler;
        }

        public void Reset(int progressBarCount = 1, string completeText = "")
        {
            lock (sync)
            {
                this.completeText = completeText;
                current = 0;
                int count = Math.Max(progressBarCount, 1);
                ends = Enumerable.Range(1, count).Select(k => 100.0 * k / count).ToList();
            }
            OnProgress(new ProgressArg(0, ""));
        }

        public void FullReset(string completeText = null)
        {
            lock (sync)
            {
                ends.Clear();
                current = 100;
            }
            OnProgress(new ProgressArg(100, completeText ?? this.completeText));
        }

        /// <summary>Divides the part now running into parts weighted as given.</summary>
        public void Split(params double[] weights)
        {
            lock (sync)
            {
                double end = ends.Count > 0 ? ends[0] : 100;
                double total = weights.Sum();
                if (total <= 0)
                    return;
                if (ends.Count > 0)
                    ends.RemoveAt(0);
                double sum = 0;
                var parts = new List<double>();
                foreach (var w in weights)
                {
                    sum += w;
                    parts.Add(current + (end - current) * sum / total);
                }
                ends.InsertRange(0, parts);
            }
        }

        /// <summary>Divides the part now running into count equal parts plus one for the start.</summary>
        public void SplitByCountPlusInit(int count)
        {
            Split(Enumerable.Repeat(1.0, Math.Max(count, 0) + 1).ToArray());
        }

        public void Report(string step)
        {
            Report(step, null);
        }

        /// <summary>Completes the next part; arg, if given, carries the caller's text.</summary>
        public void Report(string step, ProgressArg arg)
        {
            lock (sync)
            {
                if (ends.Count > 0)
                {
                    current = ends[0];
                    ends.RemoveAt(0);
                }
            }
            if (arg == null)
                arg = new ProgressArg(0, step);
            arg.ProgressPercentage = current;
            OnProgress(arg);
        }

        public void OnProgress(ProgressArg arg)
        {
            handler?.Invoke(arg);
            ProgressUpdated?.Invoke(arg);
        }
    }
}
