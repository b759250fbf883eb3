namespace App.VideoPlayback;

/// <summary>
/// Stands for the strings the code keeps from a reader: an id gives back its own decimal digits,
/// and whatever is keyed by a looked-up string uses those same digits.
/// </summary>
public static class StringTable
{
    public static string Lookup(int id) => id.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
