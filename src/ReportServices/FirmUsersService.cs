/*
 * Renders two bar charts as PNG images from dashboard data. The user chart places one bar per
 * country at consecutive positions, labelled with the country name. The timeline chart draws three
 * coloured bars per date, spaced five units apart. It picks a sparse set of date labels so that
 * adjacent ticks do not crowd, and its labelling rules depend on how many dates are passed. Both
 * build a new Plot per call and share nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer.Dtos.AdminDtos.DashboardDto;
using DataLayer.Dtos.Dashboard;
using ScottPlot;

namespace BusinessLayer.Services.ReportServices
{
    public class FirmUsersService
    {
        /// <summary>
        /// Country n gets its bar and tick at position n, so the third country sits at 2. An empty
        /// list gives an empty chart.
        /// </summary>
        public byte[] GenerateFirmUsersChart(List<ViewCountryStats> usersData)
        {
            Plot plot = new Plot();
            var palette = new ScottPlot.Palettes.Category10();

            List<ScottPlot.Bar> bars = new();
            List<Tick> ticks = new();

            int position = 0;
            foreach (var item in usersData)
            {
                bars.Add(new Bar()
                {
                    Position = position,
                    Value = item.UserCount,
                    FillColor = palette.GetColor(0),
                });
                ticks.Add(new Tick(position, item.Country));
                position++;
            }

            plot.Add.Bars(bars);
            plot.Legend.IsVisible = false;
            plot.Axes.Bottom.TickGenerator = new ScottPlot.TickGenerators.NumericManual(ticks.ToArray());

            // A zero tick length keeps the labels but draws no tick marks.
            plot.Axes.Bottom.MajorTickStyle.Length = 0;
            plot.HideGrid();
            // Margins are given as left, right, bottom, top. A zero bottom margin lets the bars
            // start on the axis line.
            plot.Axes.Margins(.05, .05, 0, .07);

            byte[] imageBytes = plot.GetImageBytes(400, 300, ImageFormat.Png);

            return imageBytes;
        }
        /// <summary>
        /// Requires at least one entry, since First and Last throw InvalidOperationException on an
        /// empty list.
        /// </summary>
        public byte[] GenerateTimelineChart(List<MonthlyReportDto> monthlyData)
        {
            Plot plot = new Plot();
            var palette = new ScottPlot.Palettes.Category10();

            List<ScottPlot.Bar> bars = new();
            List<Tick> ticks = new();

            int position = 0;
            DateTime? lastDate = null;
            // With more than 31 dates only month names are shown; otherwise individual days are
            // labelled.
            bool showPerDay = monthlyData.Count > 31;
            var barSpacing = 0.25f;
            var firstUpdate = monthlyData.First().DateTime;
            var lastupdate = monthlyData.Last().DateTime;
            var label = "";
            var legendItems = new List<(string, Color)>
        {
            ("Files Count", palette.GetColor(0)),
            ("Finalized Cases", palette.GetColor(1)),
            ("Converted Cases", palette.GetColor(2))
        };

            foreach (var item in monthlyData)
            {
                if (showPerDay)
                {
                    // A month abbreviation appears on the first entry, on each change of month and
                    // on day 1. Every other entry gets an empty label.
                    if (lastDate.HasValue && item.DateTime.Month == lastDate.Value.Month && item.DateTime.Day != 1)
                    {
                        label = string.Empty;
                    }
                    else
                    {
                        label = item.DateTime.ToString("MMM");
                    }
                }
                else
                {
                    bool isFirst = item == monthlyData.First();
                    bool isLast = item == monthlyData.Last();
                    bool isFirstOfMonth = item.DateTime.Day == 1;
                    bool isNewMonth = lastDate.HasValue && item.DateTime.Month != lastDate.Value.Month;
                    // Labelled days keep the parity of the first date. If the first date falls on
                    // the 3rd, days 4 and 6 are blanked while 5 and 7 keep their labels.
                    bool isOdd = monthlyData.First().DateTime.Day % 2 != 0;
                    bool isEven = item.DateTime.Day % 2 == (isOdd ? 0 : 1);
                    bool isCloseToMonthOrAnyEdge = false;
                    // Lists longer than 20 blank the days within two of either end, and shorter
                    // lists within one, leaving room for the end labels.
                    if(monthlyData.Count > 20)
                    {
                        
                        isCloseToMonthOrAnyEdge = (item.DateTime - firstUpdate).Days <= 2 ||
                                (lastupdate - item.DateTime).Days <= (2);
                    }
                    else
                    {
                        isCloseToMonthOrAnyEdge = (item.DateTime - firstUpdate).Days <= 1 ||
                                (lastupdate - item.DateTime).Days <= (1);
                    }
                    

                    // Boundary dates take priority over blanking. The last date uses "MMM d" and
                    // the others use "d MMM", for example "1 Mar" and "Mar 31".
                    if (isFirst || isLast || isFirstOfMonth || isNewMonth)
                    {
                        label = isLast ? item.DateTime.ToString("MMM d") : item.DateTime.ToString("d MMM");
                    }
                    else if (isEven || isCloseToMonthOrAnyEdge)
                    {
                        label = string.Empty;
                    }
                    else
                    {
                        label = item.DateTime.Day.ToString();
                    }
                }



                // For entry k the three bars sit at 5k - 0.25, 5k + 1 and 5k + 2.25, and its tick
                // sits at 5k.
                bars.Add(new Bar()
                {
                    Position = position - barSpacing,
                    Value = item.FilesCounts,
                    FillColor = legendItems[0].Item2,
                    LineColor = legendItems[0].Item2
                });
                bars.Add(new Bar()
                {
                    Position = position + 1,
                    Value = item.FinalizedCounts,
                    FillColor = legendItems[1].Item2,
                    LineColor = legendItems[1].Item2
                });

                bars.Add(new Bar()
                {
                    Position = position + 2 + barSpacing,
                    Value = item.ConvertedCounts,
                    FillColor = legendItems[2].Item2,
                    LineColor = legendItems[2].Item2
                });


                ticks.Add(new Tick(position, label));
                lastDate = item.DateTime;

                position += 5;
            }

            plot.Add.Bars(bars);
            plot.Legend.IsVisible = true;
            plot.Legend.Alignment = Alignment.LowerLeft;
            plot.Legend.Orientation = Orientation.Horizontal;
            plot.Legend.ManualItems.Add(new LegendItem() { LabelText = legendItems[0].Item1, FillColor = legendItems[0].Item2 });
            plot.Legend.ManualItems.Add(new LegendItem() { LabelText = legendItems[1].Item1, FillColor = legendItems[1].Item2 });
            plot.Legend.ManualItems.Add(new LegendItem() { LabelText = legendItems[2].Item1, FillColor = legendItems[2].Item2 });

            plot.Axes.Bottom.TickGenerator = new ScottPlot.TickGenerators.NumericManual(ticks.ToArray());
            plot.Axes.Bottom.MajorTickStyle.Length = 0;
            plot.HideGrid();
            // The 0.4 bottom margin leaves space below the bars, unlike the zero bottom margin of
            // the user chart.
            plot.Axes.Margins(.05, .05, 0.4, .07);

            byte[] imageBytes = plot.GetImageBytes(400, 300, ImageFormat.Png);
            return imageBytes;
        }
    }
}
