namespace Obtalix.Core.Language;

/// <summary>The language the UI is shown in; Thai is the default and the storage key.</summary>
public enum UiLanguage
{
    Thai,
    English,
}
