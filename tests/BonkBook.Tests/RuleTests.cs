/*
 * Checks the rules under the features, again one fresh host process per test. It covers which
 * events are counted or dropped, ranges, sorting, how the local stats file and the gzip cloud copy
 * are reconciled at start, and how player keys merge. Several tests seed files with SavedStats or
 * WriteCloud before Play, then compare the totals after the run with the seeded numbers.
 */
using System;
using System.IO;
using Xunit;
using static HostRun;

/// <summary>The rules the features rest on: what is counted or ignored, ranges, sorting, cloud reconciling, keys.</summary>
public class RuleTests
{
    [Fact]
    public void Recording_IgnoresRepeatsTeammateKnockoutsAndTheDrivingRange()
    {
        using var run = new HostRun();
        // Expected: Bob counts twice (the first pair folds into one), while Dan's knockout and
        // Carol's on the range are dropped, making 2 dealt. Dan, who has no id, gets a row under
        // name:Dan.
        run.Play(Lobby + "join - Dan 1\ncourse start\n"
            + "ko Me Bob\nko Me Bob\nwait 0.3\nko Me Bob\n"       // a repeat within 0.25 s counts once
            + "ko Me Dan\nelim Me Dan\n"                           // a teammate: the knockout is ignored, the elimination counts
            + "range on\nko Me Carol\nstate Running\nrange off");  // the driving range counts nothing
        var stats = run.Stats;
        Assert.Equal(2, (int)stats["Totals"]["KnockoutsDealt"]);
        Assert.Equal(1, (int)stats["Totals"]["EliminationsDealt"]);
        // The script's only Running state arrives while the range is on.
        Assert.Equal(0, (int)stats["Totals"]["HolesPlayed"]);
        Assert.Equal(0, (int)stats["Opponents"]["name:Dan"]["KnockedOutByMe"]);
        Assert.Null(stats["Opponents"][Carol]);
    }

    [Fact]
    public void Range_ThisMatchIsRefusedOutsideAMatch()
    {
        using var run = new HostRun();
        // Outside a match, This match is refused with a message and the window stays on this
        // session.
        string output = run.Play(Lobby + "press K\nrelease K\nclick This match\nprint\nclick All time\nprint");
        string[] prints = output.Split("> print\n");
        Assert.Contains("Showing this session", prints[1]);
        Assert.Contains("No match is running", prints[1]);
        Assert.Contains("Showing all time", prints[2]);
    }

    [Fact]
    public void Rivals_SortByColumnFlipsAndCalloutsPickTheRightRival()
    {
        using var run = new HostRun();
        // Totals are Ann 6, Ben 5, Cy 6 and Di 0. Ann precedes Cy on the tie, and You KO'd
        // descending gives 5, 3, 1 until a second click flips it. The callouts are Ben with 4, Ann
        // with 5, and Cy with 3 / 3.
        run.Write(run.StatsFile, SavedStats(new DateTime(2026, 1, 1), 9,
            ("steam:1", "Ann", 5, 1), ("steam:2", "Ben", 1, 4), ("steam:3", "Cy", 3, 3), ("steam:4", "Di", 0, 0)));
        string output = run.Play("steam off\npress K\nrelease K\nclick Rivals\nprint\nclick You KO'd\nprint\nclick You KO'd v\nprint");
        string[] prints = output.Split("> print\n");
        // Di has no numbers at all and is left out; ties on Total fall back to the name.
        Assert.Matches("Ann \\|[^\\n]*\\n  Cy \\|[^\\n]*\\n  Ben \\|", prints[1]);
        Assert.Matches("Ann \\|[^\\n]*\\n  Cy \\|[^\\n]*\\n  Ben \\|", prints[2]);
        Assert.Matches("Ben \\|[^\\n]*\\n  Cy \\|[^\\n]*\\n  Ann \\|", prints[3]);
        Assert.DoesNotContain("Di |", prints[1]);
        Assert.Contains("Nemesis | Victim | Rivalry\n  Ben | Ann | Cy\n  KO'd you 4x | You KO'd them 5x | 3 / 3 (ratio 1.00)\n", prints[1]);
    }

    [Fact]
    public void Cloud_TheNewerCopyWins()
    {
        using (var run = new HostRun())
        {
            run.Write(run.StatsFile, SavedStats(new DateTime(2026, 1, 1), 1));
            // The later cloud copy with 9 beats the local 1, and the script's knockout makes 10.
            // The replaced local file survives as one .bak.
            run.WriteCloud(SavedStats(new DateTime(2026, 6, 1), 9));
            string output = run.Play(Lobby + "ko Me Bob");
            Assert.Contains("Steam Cloud: the cloud copy is newer", output);
            Assert.Equal(10, (int)run.Stats["Totals"]["KnockoutsDealt"]);
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(run.StatsFile)!, "stats.json.*.bak"));
        }
        using (var run = new HostRun())
        {
            // With the dates reversed, the local 1 is written to the cloud with no new event.
            run.Write(run.StatsFile, SavedStats(new DateTime(2026, 6, 1), 1));
            run.WriteCloud(SavedStats(new DateTime(2026, 1, 1), 9));
            string output = run.Play("frames 1");
            Assert.Contains("Steam Cloud: the local stats are newer", output);
            Assert.Equal(1, (int)run.ReadCloud()["Totals"]["KnockoutsDealt"]);
        }
    }

    [Fact]
    public void Cloud_AFileDeletedOnAPcThatSyncedBeforeIsNotDownloadedAgain()
    {
        using var run = new HostRun();
        // A marker with no local file sets the cloud's 9 aside as a backup, and both copies
        // restart at 0.
        run.Write(run.MarkerFile, "");
        run.WriteCloud(SavedStats(new DateTime(2026, 6, 1), 9));
        string output = run.Play("frames 1");
        Assert.Contains("the stats file was deleted on this PC after it had synced before", output);
        Assert.Equal(0, (int)run.Stats["Totals"]["KnockoutsDealt"]);
        Assert.Equal(0, (int)run.ReadCloud()["Totals"]["KnockoutsDealt"]);
        string backup = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(run.StatsFile)!, "stats.json.*.bak"));
        Assert.Contains("\"KnockoutsDealt\": 9", File.ReadAllText(backup));
    }

    [Fact]
    public void Cloud_OverTheBudgetATrimmedCopyIsSyncedAndTheLocalFileStaysWhole()
    {
        using var run = new HostRun();
        var opponents = new (string, string, int, int)[60];
        // Names use i*37 mod 101, which stays distinct below 101; for example, i = 3 gives Rival
        // 10.
        for (int i = 0; i < opponents.Length; i++) opponents[i] = ($"steam:{7000 + i * 7919}", $"Rival {i * 37 % 101}", i % 5, i % 3);
        run.Write(run.StatsFile, SavedStats(new DateTime(2026, 1, 1), 1, opponents));
        // 256 KB always stay free for the game, so this quota leaves a budget of 600 bytes.
        string output = run.Play("quota 262744\n" + Lobby + "ko Me Bob");
        // That budget is 262744 − 262144 = 600 bytes. The local file keeps the 60 seeded opponents
        // plus Bob.
        Assert.Contains("syncing a trimmed copy without", output);
        var cloud = run.ReadCloud();
        Assert.True((bool)cloud["Trimmed"]);
        Assert.True(new FileInfo(run.CloudFile).Length <= 600);
        Assert.Equal(61, ((Newtonsoft.Json.Linq.JObject)run.Stats["Opponents"]).Count);
    }

    [Fact]
    public void Identity_AnUpgradedKeyIsMergedIntoTheRowAlreadyThere()
    {
        using var run = new HostRun();
        // The steam row's 2 / 1 absorbs the eos knockout on link, giving 3 / 1.
        run.Write(run.StatsFile, SavedStats(new DateTime(2026, 1, 1), 2, ("steam:76561198000000003", "Carol", 2, 1)));
        run.Play(Lobby + "ko Me Carol\nlink Carol 76561198000000003\nwait 2.5");
        var carol = run.Stats["Opponents"]["steam:76561198000000003"];
        Assert.Equal((3, 1), ((int)carol["KnockedOutByMe"], (int)carol["KnockedMeOut"]));
        Assert.Null(run.Stats["Opponents"][Carol]);
    }

    [Fact]
    public void ToggleKey_AHoldPeeksATapKeepsTheWindowAndTypingIgnoresIt()
    {
        using var run = new HostRun();
        // A 0.5 s hold shows the window only while K is down, and a tap keeps it open. With Search
        // selected, K is logged as ignored.
        string output = run.Play("press K\nwait 0.5\nprint\nrelease K\nprint\npress K\nrelease K\nwait 1\nprint\n"
            + "click Rivals\nclick Search players\npress K\nrelease K\nprint");
        string[] prints = output.Split("> print\n");
        Assert.Contains("Bonk Book | X", prints[1]);
        Assert.DoesNotContain("Bonk Book | X", prints[2]);
        Assert.Contains("Bonk Book | X", prints[3]);
        Assert.Contains("Toggle key K ignored: text field 'Search' selected.", output);
        Assert.Contains("Bonk Book | X", prints[4]);
    }

    [Fact]
    public void Escape_ClosesOnlyTheWindowOncePerPress()
    {
        using var run = new HostRun();
        string output = run.Play("menu\npress K\nrelease K\npress Escape\nrelease Escape\nprint\npress Escape\nrelease Escape\nprint\npress Escape\nprint");
        string[] prints = output.Split("> print\n");
        Assert.DoesNotContain("Bonk Book | X", prints[1]);
        Assert.Contains("Match setup", prints[1]);      // the menu did not go back on the window's press
        Assert.DoesNotContain("Match setup", prints[2]);
        Assert.DoesNotContain("Paused", prints[2]);
        Assert.Contains("Paused", prints[3]);           // with nothing open, Esc pauses the game
    }

    [Fact]
    public void Scoreboard_FollowsTheRangeSettingAndCanBeTurnedOff()
    {
        using (var run = new HostRun())
        {
            // AllTime adds the seeded 5 to this match's 1 for Bob's 6 / 0 vs You.
            run.Write(run.StatsFile, SavedStats(new DateTime(2026, 1, 1), 5, (Bob, "Bob", 5, 0)));
            run.Write(run.CfgFile, "[Scoreboard]\nRange = AllTime\n");
            string output = run.Play("steam off\n" + Lobby + "course start\nko Me Bob\npress Tab\nframes 2\nprint");
            Assert.Contains("Bob | 0 | 1 | [Medal (Bonk Book leader)] | 6 / 0 | 42\n", output);
        }
        using (var run = new HostRun())
        {
            // The Scoreboard hook drops out of the list, leaving nine, and only the game's own
            // columns remain.
            run.Write(run.CfgFile, "[Scoreboard]\nEnabled = false\n");
            string output = run.Play(Lobby + "press Tab\nframes 2\nprint");
            Assert.Contains("Hooks active: Knockout, SelfKnockout, Elimination, SelfElimination, CourseStart, CourseEnd, EscPause, EscMenuBack, TabScoreboard\n", output);
            Assert.Contains("Match | [KnockoutsHeader] | Ping\n", output);
            Assert.Contains("Bob | 0 | 42\n", output);
        }
    }
}
