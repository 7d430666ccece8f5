using System.Linq;

public static partial class StringUtilities
{
    /// <summary>
    /// The letters a taxiway designator starts with: "A1" gives "A", "AB12" gives "AB".
    /// </summary>
    public static string ExtractTaxiwayPrefix(string taxiwayId)
    {
        return string.IsNullOrEmpty(taxiwayId) ? string.Empty : new string(taxiwayId.TakeWhile(char.IsLetter).ToArray());
    }
}
