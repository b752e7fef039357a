namespace MelraNo.Core.Parsing;

/// <summary>La cartella di sistema da cui parte la ricerca delle hand history.</summary>
public enum HhRoot
{
    LocalApplicationData
}
