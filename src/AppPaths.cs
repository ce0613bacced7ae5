namespace BririRo.PC;

public static class AppPaths
{
    /// <summary>Path of <paramref name="fileName"/> in the program's log folder, created when missing.</summary>
    public static string Log(string fileName)
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "BririRo", "logs");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, fileName);
    }
}
