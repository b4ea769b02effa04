/*
 * Describes the choices a new character is made from: one record bundling name, looks, size, jobs,
 * home city, shadow job and the opening-cutscene flag, with enums for the fixed options.
 */
namespace Clowder.Core;

/// <summary>Character-creation choices.</summary>
public sealed record CharacterRequest(string Name, CharacterRace Race, CharacterGender Gender,
    int Face, int Hair, CharacterSize Size, string MainJob, string SubJob,
    StartingCity HomeCity, ShadowJob Shadow, bool RemoveOpeningCutscene);

public enum CharacterRace { Hume, Elvaan, Tarutaru, Mithra, Galka }

public enum CharacterGender { Male, Female }

public enum CharacterSize { Small, Medium, Large }

public enum StartingCity { SandOria, Bastok, Windurst }

public enum ShadowJob { None }
