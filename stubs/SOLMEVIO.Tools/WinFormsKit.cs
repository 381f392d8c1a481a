// Stand-in for SOLMEVIO.Tools.WinFormsKit, the maker's UI kit (themes and per-user UI settings).
// A plain stand-in: it remembers the chosen theme and where its settings would live.
namespace SOLMEVIO.Tools.WinFormsKit;

public enum ThemeChoice { System, Light, Dark }

public static class UiSettingsStore
{
    public static string PathFor(string app) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), app, "ui.json");
}

public static class ThemeManager
{
    public static ThemeChoice Choice { get; private set; } = ThemeChoice.System;
    public static string SettingsPath { get; private set; } = "";

    public static void Initialize(string settingsPath, ThemeChoice fallback)
    {
        SettingsPath = settingsPath;
        Choice = fallback;
    }
}
