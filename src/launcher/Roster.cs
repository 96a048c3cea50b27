namespace UFC3Launcher;

/// <summary>
/// A fighter of the roster the music selector is built from: the name and
/// the song ids the fighter carries.
/// </summary>
public sealed record RosterFighter(string Name, List<int> Ids)
{
    /// <summary>song ids this fighter's DLC carries; empty when there is none.</summary>
    public HashSet<int> DlcIds { get; init; } = new();
}
