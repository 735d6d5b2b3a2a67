// Stand-in for Plugin.Geolocator's GPS: the position is read from BRALADEX_GPS_POSITION ("latitude,longitude[,accuracy]").
using System;
using System.Globalization;
using System.Threading.Tasks;
using Plugin.Geolocator.Abstractions;

namespace Plugin.Geolocator.Abstractions
{
    public class Position
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Accuracy { get; set; }
    }

    public interface IGeolocator
    {
        double DesiredAccuracy { get; set; }
        Task<Position> GetPositionAsync(TimeSpan? timeout = null);
    }
}

namespace Plugin.Geolocator
{
    public static class CrossGeolocator
    {
        private static readonly IGeolocator m_gCurrent = new SettingGeolocator();

        public static IGeolocator Current
        {
            get => m_gCurrent;
        }
    }

    /// <summary>
    /// Without the setting (default) there is no fix: the request ends as a timed out one.
    /// Without an accuracy in the setting, the fix has the desired accuracy.
    /// </summary>
    internal class SettingGeolocator : IGeolocator
    {
        public double DesiredAccuracy { get; set; } = 100;

        public Task<Position> GetPositionAsync(TimeSpan? timeout = null)
        {
            string l_strSetting = Environment.GetEnvironmentVariable("BRALADEX_GPS_POSITION");
            if (String.IsNullOrWhiteSpace(l_strSetting))
            {
                throw new TaskCanceledException("No GPS fix before the timeout.");
            }

            string[] l_arstrValues = l_strSetting.Split(',');
            Position l_pResult = new Position
            {
                Latitude = Double.Parse(l_arstrValues[0], CultureInfo.InvariantCulture),
                Longitude = Double.Parse(l_arstrValues[1], CultureInfo.InvariantCulture),
                Accuracy = l_arstrValues.Length > 2 ? Double.Parse(l_arstrValues[2], CultureInfo.InvariantCulture) : DesiredAccuracy
            };
            return Task.FromResult(l_pResult);
        }
    }
}
