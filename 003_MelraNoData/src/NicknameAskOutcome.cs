namespace MelraNo.Data;

/// <summary>US-13 ask sentence outcome.</summary>
public enum NicknameAskOutcome { Set, Asked, CloudSilent, NoHands }
