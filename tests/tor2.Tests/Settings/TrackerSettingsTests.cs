/*
 * Round-trips tracker settings through the settings file and checks how CreateTracker maps every
 * column onto a TrackerViewClass. One row fills every field and another sets only the name. The
 * filled row must reload unchanged and map field by field. The bare row shows the defaults:
 * disabled, and a torrent page limit of 50.
 */
using System.Data;
using System.Linq;
using Xunit;

namespace tor2.Tests
{
    public class TrackerSettingsTests
    {
        public TrackerSettingsTests()
        {
            TestFolder.Clean();
        }

        [Fact]
        public void TrackersAddedInTheSettingsComeBackAndMakeTrackers()
        {
            // Loading first creates the static table that rows are added to below.
            TrackerSettingsEntry.LoadTable();
            TrackerSettingsEntry full = new TrackerSettingsEntry
            {
                Enabled = true,
                Name = "rutor",
                SearchTemplate = "http://rutor.test/search/::match",
                LogoffUrl = "http://rutor.test/logout",
                LogonSettings_Url = "http://rutor.test/login",
                LogonSettings_P1_key = "login",
                LogonSettings_P1_value = "user",
                LogonSettings_P2_key = "password",
                LogonSettings_P3_key = "remember",
                LogonSettings_capcha_key = "name=\"(?<param>cap_[^\"]+)\"",
                LogonSettings_capcha_regex = "<img src=\"(?<url>[^\"]+)\"",
                LogonSettings_useProxy = true,
                categoriesParse_cache = true,
                categoriesParse_CodeSearchQuery = true,
                categoriesParse_startUrl = "http://rutor.test/",
                categoriesParse_parseStart = "<menu>",
                categoriesParse_parseEnd = "</menu>",
                categoriesParse_parseRegex = "<a href=\"(?<url>[^\"]+)\">(?<name>[^<]+)",
                categoriesParse_replace_url = "/$",
                categoriesParse_replace_url_value = "/0",
                categoriesParse_template_url = "http://rutor.test::match",
                categoriesParse_template_searchUrl = "http://rutor.test/search/0/::categorryId/::match",
                torrentsParse_startUrl = "http://rutor.test/browse",
                torrentsParse_MaxCount = 120,
                torrentsParse_parseStart = "<table>",
                torrentsParse_parseEnd = "</table>",
                torrentsParse_parseRegex = "<tr>(?<name>[^<]+)</tr>",
                torrentsParse_template_url = "http://rutor.test/dl/::match",
                torrentsParse_template_detals = "http://rutor.test/torrent/::match",
                torrentsParse_parseDateFormat = "dd.MM.yy",
                torrentsParse_nextRegex = "<a href=\"(?<url>[^\"]+)\">next"
            };
            // Entries built in code are added to the table explicitly before saving.
            TrackerSettingsEntry.table.Rows.Add(full.Row);
            TrackerSettingsEntry empty = new TrackerSettingsEntry { Name = "empty" };
            TrackerSettingsEntry.table.Rows.Add(empty.Row);
            TrackerSettingsEntry.SaveTable();
            // The values are copied before the reload, so the comparison is with what was saved
            // and not with the live row.
            object[] saved = full.Row.ItemArray;

            TrackerSettingsEntry.LoadTable();

            Assert.Equal(new[] { "rutor", "empty" }, TrackerSettingsEntry.table.Rows.Cast<DataRow>().Select(r => new TrackerSettingsEntry(r).Name));
            TrackerSettingsEntry loaded = new TrackerSettingsEntry(TrackerSettingsEntry.table.Rows[0]);
            // Every column, including the boolean and integer fields, must survive the XML round
            // trip.
            Assert.Equal(saved, loaded.Row.ItemArray);
            Assert.True(loaded.Enabled);
            // The bare row never set Enabled, so it reloads as disabled.
            Assert.False(new TrackerSettingsEntry(TrackerSettingsEntry.table.Rows[1]).Enabled);

            TrackerViewClass t = loaded.CreateTracker();
            Assert.Equal("rutor", t.TrackerName);
            Assert.Equal("http://rutor.test/search/::match", t.SearchTemplate);
            Assert.Equal("http://rutor.test/login", t.setLogon.Url);
            // P2_value and P3_value were never set and arrive as empty strings rather than null.
            Assert.Equal(new[] { "login", "user", "password", "", "remember", "" },
                new[] { t.setLogon.P1_key, t.setLogon.P1_value, t.setLogon.P2_key, t.setLogon.P2_value, t.setLogon.P3_key, t.setLogon.P3_value });
            Assert.Equal(loaded.LogonSettings_capcha_key, t.setLogon.capcha_key);
            Assert.Equal(loaded.LogonSettings_capcha_regex, t.setLogon.capcha_regex);
            Assert.True(t.setLogon.useProxy);

            Assert.True(t.categoriesParse.cache);
            Assert.True(t.categoriesParse.CodeSearchQuery);
            Assert.Equal(new[] { loaded.categoriesParse_startUrl, loaded.categoriesParse_parseStart, loaded.categoriesParse_parseEnd, loaded.categoriesParse_parseRegex,
                    loaded.categoriesParse_replace_url, loaded.categoriesParse_replace_url_value, loaded.categoriesParse_template_url, loaded.categoriesParse_template_searchUrl },
                new[] { t.categoriesParse.startUrl, t.categoriesParse.parseStart, t.categoriesParse.parseEnd, t.categoriesParse.parseRegex,
                    t.categoriesParse.replace_url, t.categoriesParse.replace_url_value, t.categoriesParse.template_url, t.categoriesParse.template_searchUrl });

            // The torrent parser takes its name from the tracker name.
            Assert.Equal("rutor", t.torrentsParse.Name);
            Assert.Equal(120, t.torrentsParse.MaxCount);
            Assert.Equal(new[] { loaded.torrentsParse_startUrl, loaded.torrentsParse_parseStart, loaded.torrentsParse_parseEnd, loaded.torrentsParse_parseRegex,
                    loaded.torrentsParse_template_url, loaded.torrentsParse_template_detals, loaded.torrentsParse_parseDateFormat, loaded.torrentsParse_nextRegex },
                new[] { t.torrentsParse.startUrl, t.torrentsParse.parseStart, t.torrentsParse.parseEnd, t.torrentsParse.parseRegex,
                    t.torrentsParse.template_url, t.torrentsParse.template_detals, t.torrentsParse.parseDateFormat, t.torrentsParse.nextRegex });
            Assert.Equal("http://rutor.test/logout", t.LogoffUrl);

            // A row with no MaxCount gives a parser limit of 50.
            Assert.Equal(50, new TrackerSettingsEntry(TrackerSettingsEntry.table.Rows[1]).CreateTracker().torrentsParse.MaxCount);
        }
    }
}
