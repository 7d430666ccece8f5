using UnityEngine;

/// <summary>
/// VFR transponder code blocks by region and squawk generation within a block.
/// </summary>
public static class VfrSquawkLookup
{
    /// <summary>
    /// The VFR block for an airport outside the FAA and Australian regions: 1200 in Canada,
    /// otherwise the ICAO conspicuity code 7000.
    /// </summary>
    public static SquawkBlock GetBlock(string icao)
    {
        int code = !string.IsNullOrEmpty(icao) && icao.StartsWith("C") ? 1200 : 7000;
        return new SquawkBlock { min = code, max = code };
    }

    /// <summary>
    /// A random code from min to max inclusive whose digits are all octal (0 to 7).
    /// </summary>
    public static int GenerateSquawk(int min, int max)
    {
        for (int attempt = 0; attempt < 100; attempt++)
        {
            int code = Random.Range(min, max + 1);
            if (IsOctal(code))
            {
                return code;
            }
        }

        return min;
    }

    public static string FormatSquawk(int squawk)
    {
        return squawk.ToString("D4");
    }

    private static bool IsOctal(int code)
    {
        foreach (char digit in code.ToString())
        {
            if (digit > '7')
            {
                return false;
            }
        }

        return true;
    }

    public struct SquawkBlock
    {
        public int min;
        public int max;
    }
}
