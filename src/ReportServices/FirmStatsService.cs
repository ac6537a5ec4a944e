/*
 * Draws a grouped bar chart of per-subscriber counts and returns it as PNG bytes. Each subscriber
 * becomes four adjacent bars in fixed palette colours and gets one tick label with the
 * subscriber's full name. A hand-built legend maps each of the four colours to the count it shows.
 */
using System.Collections.Generic;
using System.Linq;
using DataLayer.Dtos.AdminDtos.DashboardDto;
using ScottPlot;

namespace BusinessLayer.Services.ReportServices
{
    public class FirmStatsService
    {
        /// <summary>
        /// Each call builds a fresh Plot, so no state outlives the call. An empty list yields a 400
        /// by 300 chart with no bars or labels.
        /// </summary>
        public byte[] GenerateFirmStatsChart(List<ViewSubscriberStats> subscribersData)
        {
            Plot plot = new Plot();
            var palette = new ScottPlot.Palettes.Category10();

            List<ScottPlot.Bar> bars = new();
            List<Tick> ticks = new();

            int position = 0;
            foreach (var item in subscribersData)
            {
                // position rises by two per subscriber, so groups start at 0, 10, 20 and so on.
                // The bars fill offsets 0 to 3, and the space up to the next group stays empty.
                int separateIndex = position * 5;
                bars.Add(new Bar()
                {
                    Position = separateIndex,
                    Value = item.PoliceTemplateCount,
                    FillColor = palette.GetColor(0),
                });
                
                bars.Add(new Bar()
                {
                    Position = separateIndex + 1,
                    Value = item.CoverTemplateCount,
                    FillColor = palette.GetColor(1),
                });
                // The name tick sits under the second bar of the group, for example at 11 for the
                // second subscriber.
                ticks.Add(new Tick(separateIndex + 1, item.FirstName + " " + item.LastName));
             
                bars.Add(new Bar()
                {
                    Position = separateIndex + 2,
                    Value = item.MarketingLibraryCount,
                    FillColor = palette.GetColor(2),
                });
                bars.Add(new Bar()
                {
                    Position = separateIndex + 3,
                    Value = item.FinalizedDocumentsCount,
                    FillColor = palette.GetColor(3),
                });
                position++;
                position++;
            }

            plot.Add.Bars(bars);
            plot.Legend.IsVisible = true;
            plot.Legend.Alignment = Alignment.LowerLeft;
            plot.Legend.Orientation = Orientation.Horizontal;
            // Legend entries are added by hand because the bars carry no labels. Their colour
            // indexes must stay in step with the GetColor calls above.
            plot.Legend.ManualItems.Add(new LegendItem() { LabelText = "Police Report", FillColor = palette.GetColor(0) });
            plot.Legend.ManualItems.Add(new LegendItem() { LabelText = "Cover Template", FillColor = palette.GetColor(1) });
            plot.Legend.ManualItems.Add(new LegendItem() { LabelText = "MKT Library", FillColor = palette.GetColor(2) });
            plot.Legend.ManualItems.Add(new LegendItem() { LabelText = "Finalized Cases", FillColor = palette.GetColor(3) });
            plot.Axes.Bottom.TickGenerator = new ScottPlot.TickGenerators.NumericManual(ticks.ToArray());

            plot.Axes.Bottom.MajorTickStyle.Length = 0;
            plot.HideGrid();
            plot.Axes.Margins(.05, .05, 0, .07);

            byte[] imageBytes = plot.GetImageBytes(400, 300, ImageFormat.Png);

            return imageBytes;
        }
    }
}
