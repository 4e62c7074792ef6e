namespace Obtalix.Ui.Theme;

/// <summary>The names of the theme's brushes, so a brush is asked for by a name the compiler checks.</summary>
public enum Palette { Accent, OnAccent, Text, Muted, Field, Line, Faint, Hover, Disabled }
