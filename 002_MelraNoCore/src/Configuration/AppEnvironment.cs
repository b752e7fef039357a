namespace MelraNo.Core.Configuration;

/// <summary>L'ambiente in cui gira l'app: sceglie i server a cui parlano i client cloud.</summary>
public enum AppEnvironment
{
    Development, Production
}
