using System;

/// <summary>
/// METAR values in the plain form handed to the language model.
/// </summary>
[Serializable]
public class LLMFormattedMetar
{
    public string weatherTime;
    public string windDirectionDegrees;
    public string windSpeed;
    public string visibilitySM;
    public string temperature;
    public string QNH;
    public string altimeterConverted;
    public string transitionLevel;
}
