// Stand-in for Xamarin.Essentials DeviceDisplay: the main display of a device without a screen, one pixel a unit.
namespace Xamarin.Essentials
{
    public static class DeviceDisplay
    {
        /// <summary>Get the main display information.</summary>
        public static DisplayInfo MainDisplayInfo
        {
            get { return new DisplayInfo(1.0); }
        }
    }

    public struct DisplayInfo
    {
        public DisplayInfo(double p_dDensity)
        {
            Density = p_dDensity;
        }

        /// <summary>Get the number of pixels a device-independent unit.</summary>
        public double Density { get; }
    }
}
