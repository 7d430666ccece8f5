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
        public int Com2Hz = 122800000;
        public float Com1Volume = 1f;
        public string Transponder = "7000";
        public float WindDirection;
        public float WindVelocity;
        /// <summary>The clock a new simulator starts at; null for now (tests pin it, so the greetings don't follow the wall clock).</summary>
        public static DateTime? StartZuluTime;
        public DateTime ZuluTime = StartZuluTime ?? DateTime.UtcNow;
        /// <summary>The time zone of the aircraft's position, as its longitude gives it (15 degrees an hour).</summary>
        public int LocalOffsetHours => (int)Math.Round(Longitude / 15.0);

        public float MagneticHeading => (TrueHeading - MagneticVariation + 360f) % 360f;
        public DateTime LocalTime => ZuluTime.AddHours(LocalOffsetHours);
        public string Com1Mhz => (Com1Hz / 1000000.0).ToString("0.000", CultureInfo.InvariantCulture);

        /// <summary>The COM_RADIO_SET_HZ event: tunes COM1's active frequency.</summary>
        public void SetCom1Hz(int hz) => Com1Hz = hz;

        public void SetCom1Mhz(string mhz) => Com1Hz = (int)Math.Round(double.Parse(mhz, CultureInfo.InvariantCulture) * 1000000.0);

        public string Com2Mhz => (Com2Hz / 1000000.0).ToString("0.000", CultureInfo.InvariantCulture);

        public void SetCom2Mhz(string mhz) => Com2Hz = (int)Math.Round(double.Parse(mhz, CultureInfo.InvariantCulture) * 1000000.0);

        /// <summary>The AI objects the program created (traffic and tugs), by object id, as last given.</summary>
        public readonly System.Collections.Generic.Dictionary<int, SimObject> Objects = new System.Collections.Generic.Dictionary<int, SimObject>();
        private int nextObjectId = 100;

        /// <summary>The installed AI models and liveries (Data/traffic-models.txt), as the simulator enumerates them.</summary>
        public System.Collections.Generic.List<SimObject.Model> Models => models ??= SimObject.Model.Load();
        private System.Collections.Generic.List<SimObject.Model> models;

        /// <summary>AICreateNonATCAircraft / AICreateSimulatedObject: answers the new object's id, or -1 for a title not installed.</summary>
        public int CreateObject(string title, string livery, double latitude, double longitude, float altitudeFeet, float heading, bool onGround)
        {
            if (!title.StartsWith("Tug") && !Models.Exists(m => m.Title == title)) return -1;
            var created = new SimObject { Id = nextObjectId++, Title = title, Livery = livery };
            created.SetPosition(latitude, longitude, altitudeFeet, heading, onGround);
            Objects[created.Id] = created;
            return created.Id;
        }

        public bool RemoveObject(int id) => Objects.Remove(id);
    }
}
