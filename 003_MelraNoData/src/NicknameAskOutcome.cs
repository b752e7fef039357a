namespace MelraNo.Data;

/// <summary>Ask sentence outcome.</summary>
public enum NicknameAskOutcome { Set, Asked, CloudSilent, NoHands }
