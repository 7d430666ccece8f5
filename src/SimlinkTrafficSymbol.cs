/*
 * Gives the JSON shape of one traffic entry sent to Simlink: a key plus aircraft data with nested
 * position, altitude, speed, heading and attitude objects. JsonPropertyName sets each key, and
 * every nullable member marked WhenWritingNull is left out of the output when unset, so a sender
 * writes only the values it has.
 */
using System.Text.Json.Serialization;

/// <summary>
/// TrafficMapHandler fills Key from the aircraft's external traffic id and sends one entry per AI
/// aircraft.
/// </summary>
public class SimlinkTrafficPosition
{
    [JsonPropertyName("key")] public string Key { get; set; }
    [JsonPropertyName("aircraft")] public SimlinkTrafficAircraftData Aircraft { get; set; }
}

public class SimlinkTrafficAircraftData
{
    [JsonPropertyName("callsign")] public string Callsign { get; set; }
    [JsonPropertyName("type")] public string Type { get; set; }
    [JsonPropertyName("position")] public SimlinkPosition Position { get; set; }
    [JsonPropertyName("altitude")] public SimlinkAltitude Altitude { get; set; }
    [JsonPropertyName("speed")] public SimlinkSpeed Speed { get; set; }
    [JsonPropertyName("vertical_speed"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? VerticalSpeed { get; set; }
    [JsonPropertyName("heading")] public SimlinkHeading Heading { get; set; }
    [JsonPropertyName("attitude")] public SimlinkAttitude Attitude { get; set; }
    /// <summary>
    /// Null, and so omitted, when the handler finds the squawk missing, unparsable or zero.
    /// </summary>
    [JsonPropertyName("transponder"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? Transponder { get; set; }
}

public class SimlinkPosition
{
    [JsonPropertyName("latitude")] public double Latitude { get; set; }
    [JsonPropertyName("longitude")] public double Longitude { get; set; }
}

public class SimlinkAltitude
{
    /// <summary>
    /// The JSON key is the keyword true, so the property is named True to hold it.
    /// </summary>
    [JsonPropertyName("true")] public double True { get; set; }
}

public class SimlinkSpeed
{
    [JsonPropertyName("gs")] public double Gs { get; set; }
    /// <summary>
    /// Gs is always written, Ias and Tas only when set; the handler fills Gs and Ias but never Tas.
    /// </summary>
    [JsonPropertyName("ias"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? Ias { get; set; }
    [JsonPropertyName("tas"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? Tas { get; set; }
}

public class SimlinkHeading
{
    [JsonPropertyName("true")] public double True { get; set; }
    [JsonPropertyName("magnetic"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? Magnetic { get; set; }
}

/// <summary>
/// Both members are nullable and skipped when null, so an attitude with neither set is written as
/// an empty object.
/// </summary>
public class SimlinkAttitude
{
    [JsonPropertyName("bank"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? Bank { get; set; }
    [JsonPropertyName("pitch"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? Pitch { get; set; }
}
