using System.IO;

namespace ProgressivePowers;

/// <summary>
/// Loads the plug-in's English strings, shipped inside the plug-in as a JSON resource, into
/// <see cref="ProgressivePowers.Localization"/>.
/// </summary>
internal static class LocalizationLoader
{
    private const string EnglishResource = "ProgressivePowers.English.json";

    internal static void AddLocalizations()
    {
        using Stream stream = typeof(LocalizationLoader).Assembly.GetManifestResourceStream(EnglishResource);
        using StreamReader reader = new StreamReader(stream);
        ProgressivePowers.Localization.AddJsonFile("English", reader.ReadToEnd());
    }
}
