// Stand-in for the flight simulator's side of SimConnect: the user aircraft's identity and live state as the
// host sets them; answers the program's data requests and takes the COM1 frequency it sets.
using System;
using System.Globalization;

namespace Simulator
{
    public class FlightSimulator
    {
        /// <summary>The simulator running in this process, which a SimConnect client reaches; null when none runs.</summary>
        public static FlightSimulator Running { get; private set; }

        public static FlightSimulator Start() => Running = new FlightSimulator();

        public static void Stop() => Running = null;

        // Identity (TITLE, ATC MODEL, ATC TYPE, ATC ID)
        public string Title = "";
        public string AtcModel = "";
        public string AtcType = "";
        public string AtcId = "";
        public bool Is2024;
        public bool InFlight = true;

        // Live state
        public double Latitude;
        public double Longitude;
        public float AltitudeFeet;
        public float TrueHeading;
        public float MagneticVariation;
        public float AirspeedKnots;
        public float GroundSpeedKnots;
        public bool OnGround = true;
        public bool EnginesRunning;
        public bool Com1Power = true;
        public bool Com2Power = true;
        public int Com1Hz = 122800000;
        public float Com1Volume = 1f;
        public string Transponder = "7000";
        public float WindDirection;
        public float WindVelocity;
        public DateTime ZuluTime = DateTime.UtcNow;
        public int LocalOffsetHours;

        public float MagneticHeading => (TrueHeading - MagneticVariation + 360f) % 360f;
        public DateTime LocalTime => ZuluTime.AddHours(LocalOffsetHours);
        public string Com1Mhz => (Com1Hz / 1000000.0).ToString("0.000", CultureInfo.InvariantCulture);

        /// <summary>The COM_RADIO_SET_HZ event: tunes COM1's active frequency.</summary>
        public void SetCom1Hz(int hz) => Com1Hz = hz;

        public void SetCom1Mhz(string mhz) => Com1Hz = (int)Math.Round(double.Parse(mhz, CultureInfo.InvariantCulture) * 1000000.0);
    }
}
