using System.Windows;

namespace MartianMortars;

/// <summary>The game's application: it starts the main window.</summary>
public partial class App : Application
{
}
