// Stand-in for an AI object in the simulator (traffic aircraft or tug) and for the simulator's list of installed
// AI models (Data/traffic-models.txt): keeps what the program sets on the object.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Simulator
{
    public class SimObject
    {
        public int Id;
        public string Title;
        public string Livery;
        public double Latitude;
        public double Longitude;
        public float AltitudeFeet;
        public float Heading;
        public bool OnGround;
        public string State = "";
        public float Flaps;
        public float Spoilers;
        public float N1;
        public float Throttle;
        public bool EnginesOn;
        public bool ForceAltitude;
        public readonly Dictionary<string, bool> Lights = new Dictionary<string, bool>();

        public void SetPosition(double latitude, double longitude, float altitudeFeet, float heading, bool onGround)
        {
            Latitude = latitude;
            Longitude = longitude;
            AltitudeFeet = altitudeFeet;
            Heading = heading;
            OnGround = onGround;
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture,
            "#{0} {1} {2:F5} {3:F5} {4:F0} ft hdg {5:F0} {6} {7} flaps {8:F0} spoilers {9:F0} N1 {10:F0} lights {11}", Id, Title, Latitude, Longitude, AltitudeFeet, Heading,
            OnGround ? "ground" : "air", State, Flaps, Spoilers, N1, string.Join(",", Lights.Where(l => l.Value).Select(l => l.Key)));

        /// <summary>An installed model: its title, the package it comes from, the airline and type it paints.</summary>
        public class Model
        {
            public string Title;
            public string Author;
            public string Airline;
            public string Type;

            public static string DataFile = Path.Combine(AppContext.BaseDirectory, "SimulatorData", "traffic-models.txt");

            public static List<Model> Load() => File.ReadLines(DataFile).Where(l => l.Trim().Length > 0 && !l.StartsWith("#"))
                .Select(l => l.Split('|')).Select(p => new Model { Author = p[0].Trim(), Type = p[1].Trim(), Airline = p[2].Trim(), Title = p[3].Trim() }).ToList();
        }
    }
}
