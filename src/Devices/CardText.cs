namespace BririRo.PC.Devices;

public static class CardText
{
    /// <summary>
    /// Card lines are comma-separated, so commas and line breaks become spaces; the text is cut to
    /// <paramref name="max"/> characters.
    /// </summary>
    public static string Sanitize(string? text, int max)
    {
        var s = new string((text ?? "").Select(c => c is ',' or '\r' or '\n' ? ' ' : c).ToArray());
        return s.Length > max ? s[..max] : s;
    }
}
