// Stand-in for the trading platform's chart: one window that maps a price range linearly onto
// its height (high price at the top) and a UTC time range onto its width, and paints its
// indicator into a Bitmap.
using System;
using System.Drawing;

namespace TradingPlatform.BusinessLayer.Chart
{
    public interface IChartWindowCoordinatesConverter
    {
        double GetChartX(DateTime time);
        double GetChartY(double price);
        DateTime GetTime(int x);
    }

    public class ChartWindow : IChartWindowCoordinatesConverter
    {
        private readonly double low, high;
        private readonly DateTime fromUtc, toUtc;

        public ChartWindow(int width, int height, double low, double high, DateTime fromUtc, DateTime toUtc)
        {
            ClientRectangle = new Rectangle(0, 0, width, height);
            this.low = low;
            this.high = high;
            this.fromUtc = fromUtc;
            this.toUtc = toUtc;
        }

        public Rectangle ClientRectangle { get; }
        public IChartWindowCoordinatesConverter CoordinatesConverter => this;

        public double GetChartY(double price)
        {
            return ClientRectangle.Top + (high - price) / (high - low) * ClientRectangle.Height;
        }

        public double GetChartX(DateTime time)
        {
            return ClientRectangle.Left + (time - fromUtc).Ticks / (double)(toUtc - fromUtc).Ticks * ClientRectangle.Width;
        }

        public DateTime GetTime(int x)
        {
            double part = (x - ClientRectangle.Left) / (double)ClientRectangle.Width;
            return fromUtc.AddTicks((long)(part * (toUtc - fromUtc).Ticks));
        }
    }

    public class PriceChart
    {
        public static readonly Color Background = Color.FromArgb(40, 40, 40);
        private Indicator indicator;

        public PriceChart(int width, int height, double low, double high, DateTime fromUtc, DateTime toUtc)
        {
            MainWindow = new ChartWindow(width, height, low, high, fromUtc, toUtc);
        }

        public ChartWindow MainWindow { get; }

        public void Attach(Indicator indicator)
        {
            this.indicator = indicator;
            indicator.CurrentChart = this;
        }

        public Bitmap Paint()
        {
            var rect = MainWindow.ClientRectangle;
            var bitmap = new Bitmap(rect.Width, rect.Height);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Background);
                indicator.OnPaintChart(new PaintChartEventArgs(graphics));
            }
            return bitmap;
        }
    }
}
