namespace BonkBook;

/// <summary>What each Lobby grid cell shows, in the order of StatsModel.CellModeNames.</summary>
public enum CellMode { Knockouts, Eliminations, Both }

/// <summary>Which stats the scoreboard's "vs You" column shows.</summary>
public enum ScoreboardRange { Match, Session, AllTime }

/// <summary>The stats window's range, in the order of StatsModel.RangeNames.</summary>
public enum StatsRange { Match, Session, AllTime }
