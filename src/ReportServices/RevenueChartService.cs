/*
 * Builds line charts as image bytes. The revenue chart plots actual and expected revenue per month
 * as a solid line and a dashed line over shared x positions 0 to n-1, with month names as tick
 * labels. The qualification chart plots three smoothed, filled series per date and labels either
 * days or months depending on the list length. Both set their axis limits by hand rather than
 * relying on autoscaling.
 */
using DataLayer.Dtos.AdminDtos.DashboardDto;
using DataLayer.Dtos.Dashboard;
using ScottPlot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BusinessLayer.Services.ReportServices
{
    public class RevenueChartService
    {
        /// <summary>
        /// The list must not be empty, since Max on an empty array throws
        /// InvalidOperationException.
        /// </summary>
        public byte[] GenerateRevenueChart(List<ViewRevenueStats> revenueData)
        {
            Plot plot = new();

            double[] actualData = revenueData.Select(x => (double)x.ActualRevenue).ToArray();
            double[] expectedData = revenueData.Select(x => (double)x.ExpectedRevenue).ToArray();
            string[] months = revenueData.Select(x => x.Month).ToArray();
            // Points sit at whole-number indexes, so month i is drawn at x = i whatever its name.
            double[] xPositions = Enumerable.Range(0, months.Length).Select(x => (double)x).ToArray();

            var actualScatter = plot.Add.Scatter(xPositions, actualData);
            var expectedScatter = plot.Add.Scatter(xPositions, expectedData);

            actualScatter.LegendText = "Actual Revenue";
            actualScatter.Color = Colors.Blue;
            actualScatter.LineWidth = 2;
            actualScatter.MarkerSize = 0;
            actualScatter.LinePattern = LinePattern.Solid;

            expectedScatter.LegendText = "Expected Revenue";
            expectedScatter.Color = Colors.Orange;
            expectedScatter.LineWidth = 2;
            expectedScatter.MarkerSize = 0;
            expectedScatter.LinePattern = LinePattern.Dashed;

            plot.Axes.Title.Label.Text = "Monthly Revenue Comparison";
            plot.Axes.Left.Label.Text = "Revenue (USD)";
            plot.Axes.Bottom.Label.Text = "Month";

            plot.Axes.Bottom.TickGenerator = new ScottPlot.TickGenerators.NumericManual(
                xPositions.Zip(months, (pos, month) => new Tick(pos, month)).ToArray());

            // Half a unit of padding at each side keeps the first and last points off the edges;
            // three months give a range of -0.5 to 2.5.
            plot.Axes.Bottom.Min = -0.5;
            plot.Axes.Bottom.Max = xPositions.Length - 0.5;

            plot.Axes.Left.Min = 0;
            // The top leaves 10% headroom over the higher series, so a peak of 200 gives a maximum
            // of 220.
            plot.Axes.Left.Max = Math.Max(actualData.Max(), expectedData.Max()) * 1.1;

            plot.ShowLegend(Alignment.UpperRight);
            return plot.GetImageBytes(800, 400);
        }
        
        
        /// <summary>
        /// The list must not be empty, for the same Max reason as above. With 31 or fewer entries
        /// each tick shows the day of the month.
        /// </summary>
        public byte[] GenerateQualificationChart(List<QualificationDto> data)
        {
            Plot plot = new Plot();
            string[] labels;
            // Past 31 entries only the first entry of each month is labelled, so Jan 30, Jan 31
            // and Feb 1 become "Jan", "" and "Feb".
            if(data.Count > 31)
            {
                 labels = data.Select(x => x.DateTime.ToString("MMM")).ToArray();
                HashSet<string> uniqueLabels = new HashSet<string>();
                for (int i = 0; i < labels.Length; i++)
                {
                    // The same month of another year is a month of its own and keeps its label.
                    string month = data[i].DateTime.ToString("yyyy-MM");
                    if (uniqueLabels.Contains(month))
                    {
                        labels[i] = "";
                    }
                    else
                    {
                        uniqueLabels.Add(month);
                    }
                }
            }
            else
            {
                 labels = data.Select(x => x.DateTime.Day.ToString()).ToArray();
            }
            

            double[] qualifiedData = data.Select(x => (double)x.QualifiedCounts).ToArray();
            double[] unQualifiedData = data.Select(x => (double)x.UnQualifiedCounts).ToArray();
            double[] standByData = data.Select(x => (double)x.StandByCounts).ToArray();

            double[] xPositions = Enumerable.Range(0, data.Count).Select(i => (double)i).ToArray();

            var qualifiedScatter = plot.Add.Scatter(xPositions, qualifiedData);
            var notQualifiedScatter = plot.Add.Scatter(xPositions, unQualifiedData);
            var standByScatter = plot.Add.Scatter(xPositions, standByData);

            qualifiedScatter.LegendText = "Qualified";
            qualifiedScatter.Color = Colors.Blue;
            // An alpha of 100 out of 255 keeps the overlapping filled areas partly see-through.
            qualifiedScatter.FillYBelowColor = Colors.Blue.WithAlpha(100);
            qualifiedScatter.MarkerSize = 0;
            qualifiedScatter.LineWidth = 2;
            qualifiedScatter.Smooth = true;
            qualifiedScatter.LinePattern = LinePattern.DenselyDashed;

            notQualifiedScatter.LegendText = "UnQualified";
            notQualifiedScatter.Color = Colors.Orange;
            notQualifiedScatter.FillYBelowColor = Colors.Orange.WithAlpha(100);
            notQualifiedScatter.MarkerSize = 0;
            notQualifiedScatter.LineWidth = 2;
            notQualifiedScatter.Smooth = true;
            notQualifiedScatter.LinePattern = LinePattern.Dashed;

            standByScatter.LegendText = "StandBy";
            standByScatter.Color = Colors.Green;
            standByScatter.FillYBelowColor = Colors.Green.WithAlpha(100);
            standByScatter.MarkerSize = 0;
            standByScatter.LineWidth = 2;
            standByScatter.Smooth = true;
            standByScatter.LinePattern = LinePattern.Dotted;

            plot.Axes.Title.Label.Text = "Qualifications";
            plot.Axes.Bottom.Label.Text = "TimeSpan";
            plot.Axes.Bottom.TickGenerator = new ScottPlot.TickGenerators.NumericManual(
                xPositions.Zip(labels, (pos, month) => new Tick(pos, month)).ToArray());

            plot.Axes.Bottom.Min = -0.5;
            plot.Axes.Bottom.Max = xPositions.Length - 0.5;

            plot.Axes.Left.Min = 0;
            // Applies the same 10% headroom, taken over the largest value across all three series.
            plot.Axes.Left.Max = Math.Max(Math.Max(qualifiedData.Max(), standByData.Max()), unQualifiedData.Max()) * 1.1;

            plot.ShowLegend(Alignment.UpperRight);
            plot.HideGrid();
            return plot.GetImageBytes(800, 400);
        }
    }
}
