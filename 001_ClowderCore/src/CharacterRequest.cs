namespace Clowder.Core;

/// <summary>Character-creation choices.</summary>
public sealed record CharacterRequest(string Name, CharacterRace Race, CharacterGender Gender,
    int Face, int Hair, CharacterSize Size, string MainJob, string SubJob,
    StartingCity HomeCity, ShadowJob Shadow, bool RemoveOpeningCutscene);
