namespace MartianMortars;

/// <summary>The tabs of the settings window.</summary>
internal enum SettingsTab { Sound, Display, Controls, Updates, Problems, About }
