namespace MelraNo.Core.Localization;

/// <summary>Testi dell'interfaccia nella lingua in uso; una chiave senza traduzione torna come se stessa.</summary>
public interface ILocalizer
{
    string this[string key] { get; }

    UiLanguage Current { get; }

    /// <summary>Alzato quando cambia la lingua.</summary>
    event Action? Changed;
}
