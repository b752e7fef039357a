/*
 * Style profile from HeroGrading.Profile: a tag, its grade, and a note code with arguments.
 */
using System.Collections.Generic;

namespace MelraNo.Data;

public sealed record HeroProfile(
    string Tag,
    StatGrade Cls,
    string NoteCode,
    IReadOnlyList<object?> NoteArgs)
{
    public HeroProfile(string tag, StatGrade cls, string noteCode) : this(tag, cls, noteCode, []) { }
}
