namespace MelraNo.Core.Localization;

/// <summary>Le lingue dell'interfaccia.</summary>
public enum UiLanguage
{
    Italian, English, Portuguese
}
