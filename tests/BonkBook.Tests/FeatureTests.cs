/*
 * Drives the plug-in end to end with one feature per test. Each test starts a fresh HostRun and
 * feeds it a script of host commands: players joining, knockouts, key presses, clicks and prints.
 * It then checks the printed output, or the stats, cloud and config files left after the quit that
 * Play appends. Tests that print several times split the output on the echoed print command, so
 * prints[1] holds what the first print showed and prints[0] holds everything before it.
 */
using System;
using System.IO;
using Xunit;
using static HostRun;

/// <summary>One short test for each feature of the plug-in, run as a player would through the host.</summary>
public class FeatureTests
{
    [Fact]
    public void Start_AppliesAllTenHooksAndLoads()
    {
        using var run = new HostRun();
        // An empty script still runs start-up and quit, which is enough for the hook list and the
        // load line.
        string output = run.Play("");
        Assert.Contains("Hooks active: Knockout, SelfKnockout, Elimination, SelfElimination, Scoreboard, CourseStart, CourseEnd, EscPause, EscMenuBack, TabScoreboard\n", output);
        Assert.Contains("Bonk Book 0.8.6 loaded. Stats file: " + run.StatsFile + ". Toggle window with K.", output);
    }

    [Fact]
    public void Recording_CountsYouAgainstOpponentsLobbyPairsAndYourself()
    {
        using var run = new HostRun();
        // Each event moves one counter once. Me on Bob is a dealt knockout, Bob on Me a received
        // one, Me on Carol an elimination, and the two self events hit their own totals. Only Bob
        // on Carol leaves you out, so it is the single entry expected in Pairs.
        run.Play(Lobby + "course start\nko Me Bob\nko Bob Me\nelim Me Carol\nko Bob Carol\nselfko Me\nselfelim Me");
        var stats = run.Stats;
        Assert.Equal(1, (int)stats["Totals"]["KnockoutsDealt"]);
        Assert.Equal(1, (int)stats["Totals"]["KnockoutsReceived"]);
        Assert.Equal(1, (int)stats["Totals"]["EliminationsDealt"]);
        Assert.Equal(1, (int)stats["Totals"]["SelfKnockouts"]);
        Assert.Equal(1, (int)stats["Totals"]["SelfEliminations"]);
        Assert.Equal(1, (int)stats["Opponents"][Bob]["KnockedOutByMe"]);
        Assert.Equal(1, (int)stats["Opponents"][Bob]["KnockedMeOut"]);
        Assert.Equal(1, (int)stats["Opponents"][Carol]["EliminatedByMe"]);
        var pair = Assert.Single(stats["Pairs"]);
        Assert.Equal((Bob, Carol, 1), ((string)pair["Attacker"], (string)pair["Victim"], (int)pair["Knockouts"]));
    }

    [Fact]
    public void MatchLifecycle_CountsHolesAndMatchesAndResetsThisMatch()
    {
        using var run = new HostRun();
        // There are two course starts but only the first reaches Finished, so the expected counts
        // are two holes and one finished match. The final print comes after a K tap during the
        // second course.
        string output = run.Play(Lobby + "course start\nstate Starting\nstate Running\nko Me Bob\nstate Finished\ncourse end\nstate Waiting\n"
            + "course start\nstate Running\npress K\nrelease K\nprint");
        var stats = run.Stats;
        Assert.Equal(2, (int)stats["Totals"]["HolesPlayed"]);
        Assert.Equal(1, (int)stats["Totals"]["MatchesFinished"]);
        // Bob is in both courses, yet one hole together is expected against two holes played
        // overall.
        Assert.Equal(1, (int)stats["Opponents"][Bob]["HolesTogether"]);
        Assert.Equal(1, (int)stats["Opponents"][Bob]["MatchesTogether"]);
        Assert.Contains("Showing this match", output);
        Assert.Contains("[default avatar] | You | - | 0 | 0\n", output);   // the second course starts at zero
    }

    [Fact]
    public void Storage_MovesTheOldFileAndTheSyncedFlag()
    {
        using var run = new HostRun();
        // The old file under config holds 7 dealt knockouts, and the script's one knockout lifts
        // it to 8 in the new file.
        run.Write(run.OldStatsFile, SavedStats(new DateTime(2026, 1, 1), 7));
        // The CloudSyncedHere flag is expected to turn into the marker file beside the moved
        // stats.
        run.Write(run.CfgFile, "[Storage]\nCloudSyncedHere = true\n");
        string output = run.Play(Lobby + "ko Me Bob");
        Assert.Contains("Moved the stats file from '" + run.OldStatsFile + "' to '" + run.StatsFile + "'.", output);
        Assert.Contains("Loaded all-time stats: 0 opponents, 7 KOs dealt / 0 received", output);
        Assert.False(File.Exists(run.OldStatsFile));
        Assert.True(File.Exists(run.MarkerFile));
        Assert.Equal(8, (int)run.Stats["Totals"]["KnockoutsDealt"]);
    }

    [Fact]
    public void SteamCloud_KeepsAGzipCopyUnlessTurnedOff()
    {
        using (var run = new HostRun())
        {
            run.Play(Lobby + "ko Me Bob");
            Assert.Equal(1, (int)run.ReadCloud()["Totals"]["KnockoutsDealt"]);
        }
        using (var run = new HostRun())
        {
            // With SteamCloud off, no cloud file is written while local saving goes on.
            run.Write(run.CfgFile, "[Storage]\nSteamCloud = false\n");
            string output = run.Play(Lobby + "ko Me Bob");
            Assert.Contains("Steam Cloud: disabled ([Storage] SteamCloud = false).", output);
            Assert.False(File.Exists(run.CloudFile));
            Assert.True(File.Exists(run.StatsFile));
        }
    }

    [Fact]
    public void Identity_UpgradesAnEosKeyOnceTheSteamIdIsKnown()
    {
        using var run = new HostRun();
        // Carol has only an EOS key until link gives her a Steam id. After the 2.5 s wait her eos
        // row is expected gone, the knockout moved under the steam key, and the id stored under
        // her EOS id.
        string output = run.Play(Lobby + "ko Me Carol\nlink Carol 76561198000000003\nwait 2.5");
        Assert.Contains("Merged stats for Carol: eos:CAROL -> steam:76561198000000003", output);
        var stats = run.Stats;
        Assert.Null(stats["Opponents"][Carol]);
        Assert.Equal(1, (int)stats["Opponents"]["steam:76561198000000003"]["KnockedOutByMe"]);
        Assert.Equal("76561198000000003", (string)stats["SteamIdByPuid"]["CAROL"]);

        // A name key that rose to eos: is merged even when a knockout resolves the new key first.
        using var late = new HostRun();
        // Dave joins without an id, so his first knockout goes under name:Dave, and the second
        // goes to eos:DAVE after the eos command. The merge makes 2.
        output = late.Play(Lobby + "join - Dave 4\nko Me Dave\nwait 2.5\neos Dave DAVE\nko Me Dave\nwait 2.5");
        Assert.Contains("Merged stats for Dave: name:Dave -> eos:DAVE", output);
        Assert.Equal(2, (int)late.Stats["Opponents"]["eos:DAVE"]["KnockedOutByMe"]);
    }

    [Fact]
    public void StatsWindow_OpensOnTapSwitchesTabsAndClosesOnEscapeOnly()
    {
        using var run = new HostRun();
        // A K tap opens the window paused with a free cursor. Tab then moves to the tab with the
        // search, and Escape closes the window without leaving the game paused.
        string output = run.Play(Lobby + "press K\nrelease K\nprint\npress Tab\nprint\npress Escape\nprint");
        string[] prints = output.Split("> print\n");
        Assert.Contains("Cells: KOs | Shading: on", prints[1]);
        Assert.Contains("(cursor free, input Gameplay, Paused)", prints[1]);
        Assert.Contains("Search players", prints[2]);
        Assert.DoesNotContain("== BonkBook.Runner ==", prints[3]);
        Assert.DoesNotContain("Paused", prints[3]);
        Assert.DoesNotContain("== Scoreboard ==", prints[2]);   // Tab belonged to the window
    }

    [Fact]
    public void LobbyTab_ShowsTheGridAndWritesCellModeAndShadingBack()
    {
        using var run = new HostRun();
        // A row counts what that player did to each column's player, with a dash on the diagonal.
        // You on Bob is 1, and Bob on Carol is 1.
        string output = run.Play(Lobby + "course start\nko Me Bob\nelim Me Bob\nko Bob Carol\npress K\nrelease K\nprint\n"
            + "click Cells: KOs\nclick Cells: Elims\nclick Shading: on\nprint");
        string[] prints = output.Split("> print\n");
        Assert.Contains("Rows knocked out columns | [default avatar] | You | [avatar 76561198000000002] | Bob | [default avatar] | Carol\n", prints[1]);
        Assert.Contains("[default avatar] | You | - | 1 | 0\n", prints[1]);
        Assert.Contains("[avatar 76561198000000002] | Bob | 0 | - | 1\n", prints[1]);
        // Two clicks step the cell mode Knockouts to Eliminations to Both, so You against Bob
        // reads 1 / 1. One click turns shading off, and both choices are expected in the config
        // file.
        Assert.Contains("Cells: KOs / Elims | Shading: off", prints[2]);
        Assert.Contains("[default avatar] | You | - | 1 / 1 | 0 / 0\n", prints[2]);
        string cfg = File.ReadAllText(run.CfgFile);
        Assert.Contains("CellMode = Both", cfg);
        Assert.Contains("GridShading = false", cfg);
    }

    [Fact]
    public void RivalsTab_SortsSearchesAndCallsOut()
    {
        using var run = new HostRun();
        // The 0.3 s waits keep repeats apart, so Bob's knockouts on you and Carol's eliminations
        // count 2 each. Bob's row reads 1 dealt, 2 received and -1 as the difference, and his
        // rivalry is 1 / 2 = 0.50.
        string output = run.Play(Lobby + "ko Me Bob\nko Bob Me\nwait 0.3\nko Bob Me\nelim Me Carol\nwait 0.3\nelim Me Carol\npress K\nrelease K\n"
            + "click Rivals\nprint\nclick You elim'd\nprint\nclick Search players\ntype bo\nprint");
        string[] prints = output.Split("> print\n");
        Assert.Contains("Nemesis | Victim | Rivalry\n  Bob | Bob | Bob\n  KO'd you 2x | You KO'd them 1x | 1 / 2 (ratio 0.50)\n", prints[1]);
        Assert.Contains("Bob | 1 | 2 | -1 | 0 | 0 | 0 | 0\n  Carol | 0 | 0 | 0 | 2 | 0 | 0 | 0\n", prints[1]);
        // Clicking You elim'd sorts that column descending, marked v, so Carol with 2 moves ahead
        // of Bob.
        Assert.Contains("You elim'd v", prints[2]);
        Assert.Contains("Carol | 0 | 0 | 0 | 2 | 0 | 0 | 0\n  Bob | 1 | 2 | -1 | 0 | 0 | 0 | 0\n", prints[2]);
        Assert.Contains("Bob | 1 | 2 | -1 | 0 | 0 | 0 | 0\n", prints[3]);
        Assert.DoesNotContain("Carol | 0", prints[3]);
        Assert.Contains("Bob | Bob | Bob", prints[3]);   // the callouts stay over the full list
    }

    [Fact]
    public void Scoreboard_AddsTakenAndVsYouWithHeadersAndTheLeaderMedal()
    {
        using var run = new HostRun();
        // Bob took two knockouts, from Me and from Carol, and dealt one, to Me. The vs You cell
        // pairs what you did to a player with what they did to you, so Bob reads 1 / 1.
        string output = run.Play(Lobby + "course start\nko Me Bob\nko Carol Bob\nko Bob Me\npress Tab\nframes 2\nprint");
        Assert.Contains("Match | [KnockoutsHeader] | [Icon] | [Icon] | Ping\n  vs You\n", output);
        Assert.Contains("Me | 1 | 1 | - | 42\n", output);
        Assert.Contains("Bob | 1 | 2 | [Medal (Bonk Book leader)] | 1 / 1 | 42\n", output);
        Assert.Contains("Carol | 1 | 0 | 0 / 0 | 42\n", output);
    }

    [Fact]
    public void Settings_AreWrittenWithDefaultsAndReadOnStart()
    {
        using (var run = new HostRun())
        {
            run.Play("");
            string cfg = File.ReadAllText(run.CfgFile);
            foreach (string line in new[] { "ToggleKey = K", "Enabled = true", "Range = Match", "GridShading = true", "CellMode = Knockouts", "SteamCloud = true" })
                Assert.Contains(line + "\n", cfg);
        }
        using (var run = new HostRun())
        {
            // F8 replaces K outright: K opens nothing, F8 opens the window, and the file's
            // Eliminations mode shows on the cell button.
            run.Write(run.CfgFile, "[General]\nToggleKey = F8\n[Window]\nCellMode = Eliminations\n");
            string output = run.Play("press K\nrelease K\nprint\npress F8\nrelease F8\nprint");
            string[] prints = output.Split("> print\n");
            Assert.Contains("Toggle window with F8.", output);
            Assert.DoesNotContain("Bonk Book | X", prints[1]);
            Assert.Contains("Cells: Elims", prints[2]);
        }
    }

    [Fact]
    public void Shutdown_SavesWhatIsNotSavedYet()
    {
        using var run = new HostRun();
        // The knockout comes last before quit, so both files can only hold it from the save made
        // at shutdown.
        run.Play(Lobby + "press K\nrelease K\nko Me Bob");
        Assert.Equal(1, (int)run.Stats["Totals"]["KnockoutsDealt"]);
        Assert.Equal(1, (int)run.ReadCloud()["Totals"]["KnockoutsDealt"]);
    }
}
