namespace MelraNo.Core.Hands;

/// <summary>Posizione al tavolo: UTG..BTN in ordine d'azione preflop (0..6), poi i bui (SB 7, BB 8).</summary>
public enum TablePosition
{
    UTG, UTG1, UTG2, MP, HJ, CO, BTN, SB, BB
}
