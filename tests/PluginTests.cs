/*
 * Plays the plug-in end to end through the example Host, with one fresh host and temporary game
 * folder per test. Each test writes the .cfg and the personal row, starts the Host, feeds it
 * commands, and then checks the HUD, the files, the game's stat tables or the room's properties.
 * Hud runs one more frame first, since GUI.Drawn holds only what the latest frame drew. The
 * expected figures imply defaults of 100 XP per counted clear, 40 per extraction and 25 per kill.
 */
using System;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using RepoGrowth.Example;
using UnityEngine;
using Xunit;

// The stand-ins hold statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RepoGrowth.Tests
{
    public sealed class PluginTests : IDisposable
    {
        private const string Id = Host.SteamId, Other = "76561198000000002", Key = "den.growth.personal.v5";
        private readonly string folder = Directory.CreateTempSubdirectory("growth").FullName;
        private Host host;

        private string Config { get { return Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config")).FullName; } }
        private string Personal { get { return Path.Combine(Config, "den.repo.growth.personal.tsv"); } }

        public void Dispose() { host?.Dispose(); Directory.Delete(folder, true); }

        /// <summary>Starts the host with these lines in the plug-in's .cfg and this row in the personal file.</summary>
        private void Start(string profile = null, params string[] settings)
        {
            // The previous host is disposed first, so its plug-in unpatches and the new one reads
            // the files just written.
            host?.Dispose();
            if (profile != null) File.WriteAllText(Personal, profile);
            if (settings.Length > 0) File.WriteAllLines(Path.Combine(Config, "den.repo.growth.cfg"), settings);
            host = new Host(folder);
        }

        private void Run(params string[] lines) { foreach (string line in lines) host.Run(line); }

        /// <summary>The labels that the next frame draws.</summary>
        private string[] Hud() { Run("wait 0.1"); return GUI.Drawn.Where(d => d.Kind == "Label").Select(d => d.Text).ToArray(); }

        [Fact]
        public void StartsFromItsFilesPatchesAndUnpatchesWhenDestroyed()
        {
            // The row's last two fields set level 3 with 50 XP into it, which the HUD shows back.
            Start(Id + "\t450\t0\t0\t0\t0\t1\t3\t50", "[Balance]", "XPPerLevel = 300");
            Assert.True(Harmony.HasAnyPatches("den.repo.growth"));
            Run("area level");
            Assert.Equal("GROWTH LV 3  EXP 50/400", Hud()[0]);
            host.Dispose();
            Assert.False(Harmony.HasAnyPatches("den.repo.growth"));
        }

        [Fact]
        public void SettingsTurnGrowthOffAndChangeAmounts()
        {
            Start(null, "[General]", "Enabled = false");
            Run("area level", "clear");
            Assert.False(File.Exists(Personal));
            Start(null, "[Balance]", "XPPerClear = 150");
            Run("area level", "clear", "area level");
            Assert.Equal("GROWTH LV 1  EXP 150/200", Hud()[0]);
        }

        [Fact]
        public void StageClearCountsOnceAndNotForAFailedLevel()
        {
            Start();
            // The second clear comes from the Shop, where ChangeLevel sends the run to Level, and
            // fail comes from Level; only the first clear is expected to give XP.
            Run("area level", "clear", "clear", "area level", "fail", "area level");
            Assert.Equal("GROWTH LV 1  EXP 100/200", Hud()[0]);
        }

        [Fact]
        public void EachExtractionPointCountsOnce()
        {
            Start();
            // Two extract commands make two points, each with two StateComplete frames: 80 XP
            // means 40 per point.
            Run("area level", "extract", "extract");
            Assert.Equal("GROWTH LV 1  EXP 80/200", Hud()[0]);
        }

        [Fact]
        public void EachEnemyCountsOnceUpToTheStageLimit()
        {
            Start(null, "[Balance]", "MaxRewardedKillsPerStage = 2");
            // The three kills on the first stage are capped at 2, and the new stage starts a new
            // count: three rewarded kills give 75.
            Run("area level", "kill 3", "area level", "kill 1");
            Assert.Equal("GROWTH LV 1  EXP 75/200", Hud()[0]);
        }

        [Fact]
        public void LevelsCostMoreEachTimeGiveAPointAndAreSaved()
        {
            Start(null, "[Balance]", "XPPerClear = 200", "XPPerLevelIncrease = 100");
            // Three clears of 200 make 600 XP; levels 1 and 2 cost 200 and 300, which leaves 100,
            // and level 3 costs 400.
            for (int i = 0; i < 3; i++) Run("area level", "clear");
            Run("area level");
            Assert.Equal(new[] { "GROWTH LV 3  EXP 100/400", "Skill points: 2  | F6: Skill Menu" }, Hud());
            Assert.Equal(Id + "\t600\t0\t0\t0\t0\t2\t3\t100", File.ReadAllText(Personal).Trim());
            Assert.Equal(Id + "\t400\t0\t0\t0\t0\t1\t2\t200", File.ReadAllText(Personal + ".bak").Trim());
        }

        [Theory]
        [InlineData(null, "GROWTH LV 3  EXP 50/300", "Skill points: 2")]
        [InlineData("1000\t1\t1\t1\t0", "GROWTH LV 6  EXP 0/450", "Skill points: 2")]
        [InlineData("500\t0\t0\t0\t0\t4", "GROWTH LV 3  EXP 100/300", "Skill points: 4")]
        [InlineData("600\t0\t0\t0\t0\t2\t4\t70", "GROWTH LV 4  EXP 70/350", "Skill points: 2")]
        [InlineData("450\t0\t0\t0\t-1", "GROWTH LV 1  EXP 0/200", "Skill points: 0")]
        public void ProfileRowsLoadAndTheOlderFileServesWhenThePersonalOneIsAbsent(string personal, string level, string points)
        {
            File.WriteAllText(Path.Combine(Config, "den.repo.growth.progress.tsv"), Id + "\t450\n");
            // The older progress file holds only a total of 450 and is expected to serve only in
            // the null case; short rows leave out the trailing fields, and a negative skill value
            // is expected to give a fresh level 1.
            Start(personal == null ? null : Id + "\t" + personal + "\n");
            Run("area level");
            var hud = Hud();
            Assert.Equal(level, hud[0]);
            Assert.StartsWith(points, hud[1]);
        }

        [Fact]
        public void MenuOpensWhereSkillsShowHoldsInputAndEscapeCloses()
        {
            Start();
            Run("key F6", "wait 0.1");
            Assert.Empty(GUI.Drawn);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Run("area shop", "key F6", "wait 0.1");
            Assert.Equal("REPO GROWTH / Permanent skills", GUI.Drawn[0].Text);
            Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
            // With the menu open all four holds are expected on, so the player neither moves nor
            // aims behind it.
            Assert.EndsWith("director True, controller True, movement True, aiming True", host.Run("screen"));
            Run("key Escape", "wait 0.1");
            Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
            Assert.EndsWith("director False, controller False, movement False, aiming False", host.Run("screen"));
        }

        [Fact]
        public void SpendingAPointSavesPublishesAndUpgradesTheStat()
        {
            Start(Id + "\t200");
            // In a room the spend is also published; the click at (1110, 490) is expected to hit
            // the strength button, and wait 1.1 gives the plug-in 11 frames to apply it.
            Run("room r", "area level", "key F6", "wait 0.1", "click 1110 490", "wait 1.1");
            Assert.Equal(Id + "\t200\t1\t0\t0\t0\t0\t2\t0", File.ReadAllText(Personal).Trim());
            Assert.Equal(Id + ",200,0,1,0,0,0", PhotonNetwork.LocalPlayer.CustomProperties[Key]);
            Assert.Equal(1, StatsManager.instance.playerUpgradeStrength[Id]);
            Assert.Equal(1, PunManager.instance.live["Strength " + Id]);
        }

        [Fact]
        public void SpendingStopsAtTheSkillCap()
        {
            Start(Id + "\t600\t0\t0\t0\t0\t2\t3\t0", "[Balance]", "MaxPerSkill = 1");
            // The second click finds strength at the cap of 1, so one of the two points stays
            // unspent and the button at y 477 is drawn disabled.
            Run("area level", "key F6", "wait 0.1", "click 1110 490", "wait 0.5", "click 1110 490", "wait 0.5");
            Assert.Equal(new[] { "Level 3     XP 0/300", "Available skill points: 1", "Strength   +1 / 1" }, Hud().Take(3));
            Assert.False(GUI.Drawn.Single(d => d.Kind == "Button" && d.Rect.y == 477).Enabled);
        }

        [Fact]
        public void GameSaveHoldsOnlyItsOwnUpgradesAndThePointsComeBack()
        {
            Start(Id + "\t200\t1\t0\t0\t0\t0\t2\t0");
            var strength = StatsManager.instance.playerUpgradeStrength;
            // The plug-in's point already put 1 into the strength table; the game's own upgrade
            // makes it 2, yet the save holds only the game's 1.
            Run("area level", "wait 1.1", "upgrade strength", "save s");
            Assert.Equal("playerUpgradeStrength\t" + Id + "\t1", File.ReadAllText(Path.Combine(folder, "saves", "s.save")).Trim());
            Assert.Equal(2, strength[Id]);
            // reset clears the tables and the plug-in puts its point back; load then restores the
            // game's 1 and the plug-in adds its own again.
            Run("reset", "wait 1.1");
            Assert.Equal(1, strength[Id]);
            Run("load s", "wait 1.1");
            Assert.Equal(2, strength[Id]);
        }

        [Fact]
        public void AFailedLoadPutsThePointsBack()
        {
            Start(Id + "\t200\t1\t0\t0\t0\t0\t2\t0");
            Run("area level", "wait 1.1", "upgrade strength");
            // LoadGame throws on the missing file; strength is still expected at 2, the game's
            // point plus the plug-in's, with the level unchanged.
            Assert.ThrowsAny<IOException>(() => host.Run("load missing"));
            Assert.Equal(2, StatsManager.instance.playerUpgradeStrength[Id]);
            Assert.StartsWith("GROWTH LV 2", Hud()[0]);
        }

        [Fact]
        public void AStatTakenBelowThePluginsPointsSuspendsGrowthUntilAReset()
        {
            Start(Id + "\t200\t1\t0\t0\t0\t0\t2\t0");
            var strength = StatsManager.instance.playerUpgradeStrength;
            Run("area level", "wait 1.1");
            // Taking the game's value below the plug-in's 1 point is expected to suspend growth,
            // and the plug-in leaves the value at 0 until a reset.
            strength[Id] = 0;
            Run("wait 1.1");
            Assert.Equal("GROWTH waiting / suspended", Hud()[0]);
            Assert.Equal(0, strength[Id]);
            Run("reset", "wait 1.1");
            Assert.Equal(1, strength[Id]);
        }

        [Fact]
        public void HostAwardsPublishedPlayersAndTheClientCreditsTheMastersAwardOnce()
        {
            Start();
            // Player 2 is local for 11 frames so its plug-in publishes its profile, then actor 1
            // is local again to act as master.
            Run("area level", "room r", "player 2 " + Other, "player 3 76561198000000003", "as 2", "wait 1.1", "as 1");
            // Player 3 publishes a profile that names another player: it gets no award.
            PhotonNetwork.CurrentRoom.Players[3].CustomProperties[Key] = Other + ",0,0,0,0,0,0";
            // Cleared with actor 1 local as master; only player 2, whose published profile names
            // itself, is expected to receive the 100.
            Run("clear", "as 3");
            Assert.Equal("GROWTH LV 1  EXP 0/200", Hud()[0]);
            Run("as 2");
            Assert.Equal("GROWTH LV 1  EXP 100/200", Hud()[0]);

            var toTwo = new RaiseEventOptions { TargetActors = new[] { 2 } };
            object[] Award(char guid) { return new object[] { "den.repo.growth.award.v5", Other, 30, new string(guid, 32), "Test" }; }
            Run("as 1");
            // Each award carries a tag, the target id, 30 XP, a 32-character id and a source; the
            // same id sent twice is credited once, and the one sent while actor 3 is local, not
            // the master, adds nothing, so 100 + 30 = 130.
            PhotonNetwork.RaiseEvent(174, Award('a'), toTwo, SendOptions.SendReliable);
            PhotonNetwork.RaiseEvent(174, Award('a'), toTwo, SendOptions.SendReliable);
            Run("as 3");
            PhotonNetwork.RaiseEvent(174, Award('b'), toTwo, SendOptions.SendReliable);
            Run("as 2");
            Assert.Equal("GROWTH LV 1  EXP 130/200", Hud()[0]);

            // Making player 2 the master while it is local is expected to show growth as waiting /
            // suspended.
            Run("master 2");
            Assert.Equal("GROWTH waiting / suspended", Hud()[0]);
        }
    }
}
