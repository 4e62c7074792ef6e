namespace Obtalix.Ui.Rebar;

using System.Windows;

/// <summary>One Rebar Configuration module as a feature card stands for it.</summary>
public sealed record RebarModule(string Key, string Name, string Line, Func<double, UIElement> Picture);
