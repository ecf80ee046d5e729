/*
 * Drives ToolboxForm and ProSettings against the local servers that TestEnv.Servers starts; their
 * addresses arrive as mail.cfg lines. Before every test, the constructor deletes the pro_cache
 * folder, rewrites mail.cfg and sets GameProfiles.CurrentId to 0, so each test starts with an
 * empty cache. Dead puts one URL key, pointing at port 1 on localhost, ahead of the server lines.
 * Because the first occurrence of a key wins, only that one lookup fails. Form tests run on
 * TestEnv's UI thread and pump messages until background loads fill the form's private fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Xunit;

namespace ResSync.Tests
{
    /// <summary>The toolbox's pro-players' settings, through ToolboxForm and ProSettings, against the site stand-in (stubs/site).</summary>
    public class ToolboxTests
    {
        static TestEnvReady _ = TestEnvReady.Now;

        public ToolboxTests()
        {
            string cache = Path.Combine(TestEnv.AppData, "pro_cache");
            if (Directory.Exists(cache)) Directory.Delete(cache, true);
            TestEnv.MailCfg(TestEnv.Servers());
            // Every test starts with the same current profile, whatever an earlier test chose.
            GameProfiles.CurrentId = 0;
        }

        static void Dead(string key) { TestEnv.MailCfg(new[] { key + "=http://localhost:1/x/{0}/" }.Concat(TestEnv.Servers()).ToArray()); }

        [Fact]
        public void ToolboxListsPlayersWithTeamsRegionsAndScansTheRest()
        {
            TestEnv.Ui(() =>
            {
                using (var t = new ToolboxForm())
                {
                    t.Show();
                    // Players and teams load after Show, so messages are pumped, for up to 15 s by
                    // default, until both arrays are filled.
                    Assert.True(TestEnv.PumpUntil(() => TestEnv.Get<ProSettings.ProPlayer[]>(t, "allPlayers").Length > 0 && TestEnv.Get<ProSettings.TeamInfo[]>(t, "allTeams").Length > 0));
                    var players = TestEnv.Get<ProSettings.ProPlayer[]>(t, "allPlayers");
                    // The names are sorted first, so the check does not depend on the order in
                    // which the server lists players.
                    Assert.Equal(new[] { "haneul", "kestrel", "lumen", "qiao", "sora" }, players.Select(p => p.Name).OrderBy(n => n));
                    var qiao = players.Single(p => p.Name == "qiao");
                    Assert.Equal("Jade Dragons", qiao.Team);
                    Assert.Equal("jade-dragons", qiao.TeamSlug);
                    Assert.Equal(0, qiao.Region);
                    Assert.Equal("1280x960", qiao.Resolution);
                    Assert.Equal("0.2", qiao.Sensitivity);
                    Assert.Equal("360", qiao.Hz);

                    // Only VALORANT's teams (id 12) come from the index; regions come from the players.
                    var teams = TestEnv.Get<ProSettings.TeamInfo[]>(t, "allTeams");
                    Assert.Equal(new[] { "jade-dragons", "north-star", "pacific-tide", "silent-harbor" }, teams.Select(x => x.Slug).OrderBy(n => n));
                    Assert.Contains("-2x", teams.First().Logo);
                    // teamRegion is built only from listed players, which is why silent-harbor has
                    // no entry before the scan.
                    var regions = TestEnv.Get<Dictionary<string, int>>(t, "teamRegion");
                    Assert.Equal(1, regions["pacific-tide"]);
                    Assert.False(regions.ContainsKey("silent-harbor"));

                    // A team with no listed player gets its region from its roster.
                    TestEnv.Call(t, "StartRegionScan");
                    // The scan runs in the background and clears "scanning" when it ends. Region 3
                    // for silent-harbor matches MajorityRegion over that team's roster in the
                    // roster test.
                    Assert.True(TestEnv.PumpUntil(() => !TestEnv.Get<bool>(t, "scanning")));
                    Assert.Equal(3, regions["silent-harbor"]);
                }
            });
        }

        [Fact]
        public void PlayerPageGivesResolutionAndACodeThatDecodes()
        {
            ProSettings.Cross c = ProSettings.GetDetail("qiao", true);
            Assert.Equal("1280x960", c.Resolution);
            Assert.Equal("China", c.Country);
            Assert.Equal(1, c.InnerThickness);
            Assert.StartsWith("0;s;1;P;c;8;u;FF00FFFF", c.Code);
            var decoded = new ProSettings.Cross();
            Assert.True(ValCrosshair.Decode(c.Code, decoded));
            Assert.Equal("#FF00FF", decoded.Color);
            Assert.True(decoded.ShowInner);
            Assert.Equal(3, decoded.InnerLength);
            Assert.Contains("-2x.png", c.Logo);
            // Photo holds '|'-separated parts, and the first one is the image URL served from
            // 127.0.0.1.
            Assert.StartsWith("http://127.0.0.1:", c.Photo.Split('|')[0]);
            Assert.EndsWith(".png", c.Photo.Split('|')[0]);

            // A cached picture that can't be read is fetched again by the next run.
            string url = c.Photo.Split('|')[0] + "?cache-test";
            // FileOf is a private static method, reached by passing the Type to Call; it gives the
            // cache file path for a URL.
            string file = (string)TestEnv.Call(typeof(ProImage), "FileOf", url);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "<html>truncated");
            // The HTML text is not a readable picture, so Get returns null and records the URL in
            // Bad.
            Assert.Null(ProImage.Get(url));
            // While the URL is in Bad, Get keeps returning null. Clearing Bad lets the next Get
            // fetch the picture again and replace the broken file.
            TestEnv.Get<HashSet<string>>(typeof(ProImage), "Bad").Clear();
            Assert.NotNull(ProImage.Get(url));
        }

        [Fact]
        public void TeamRosterGivesMembersAndTheirRegion()
        {
            var roster = ProSettings.GetRoster("north-star", "cs2", true);
            Assert.Equal("Frost", roster.Single().Display);
            Assert.Equal("north-star", roster.Single().TeamSlug);
            Assert.Equal("North Star", roster.Single().Team);
            roster = ProSettings.GetRoster("silent-harbor", "valorant", true);
            Assert.Equal(new[] { "marisol", "tiago" }, roster.Select(p => p.Name).OrderBy(n => n));
            // Both silent-harbor members give a majority region of 3.
            Assert.Equal(3, ProSettings.MajorityRegion(roster));
        }

        [Fact]
        public void CacheIsUsedUntilRefreshDropsIt()
        {
            // The first call fills the cache from the server. After Dead, the same 5 players still
            // come from the cache, and once ClearListCache drops them the failed fetch gives an
            // empty result.
            Assert.Equal(5, ProSettings.GetPlayers("valorant", false).Length);
            Dead("pro_list_url");
            Assert.Equal(5, ProSettings.GetPlayers("valorant", false).Length);
            ProSettings.ClearListCache("valorant");
            Assert.Empty(ProSettings.GetPlayers("valorant", true));
        }

        [Fact]
        public void MissingPageOrDeadServerGivesAnEmptyResult()
        {
            // A missing page, an unknown player, an unknown team and an unreachable server each
            // give an empty array or null; none of them throws.
            Assert.Empty(ProSettings.GetPlayers("fortnite", true));
            Assert.Null(ProSettings.GetDetail("nobody", true));
            Assert.Empty(ProSettings.GetRoster("ghost-team", "valorant", true));
            Dead("pro_teams_url");
            Assert.Empty(ProSettings.GetTeams("valorant", true));
        }
    }
}
