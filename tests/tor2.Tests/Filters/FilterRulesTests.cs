/*
 * Checks the rules applied by TorrentsFilterClass.SetFilter and the persistence of its lists. The
 * rating threshold comes from the median user count scaled by sens. Name, temporary, url and
 * favourite filters each set their own Visible_* mark. Saved filters reload, and old temporary and
 * url entries are dropped by age.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace tor2.Tests
{
    public class FilterRulesTests
    {
        TorrentsFilterClass filter;

        public FilterRulesTests()
        {
            TestFolder.Clean();
            filter = new TorrentsFilterClass();
        }

        /// <summary>
        /// Builds an entry whose url is unique per name and whose date lies daysAgo days back. The
        /// default of one day keeps an entry out of the "new" set.
        /// </summary>
        static TorrentEntry Torrent(string name, int seeds, int leeches = 0, int daysAgo = 1)
        {
            return new TorrentEntry { name = name, url = "http://tracker.test/" + name, seeds = seeds, leeches = leeches, date = DateTime.Now.AddDays(-daysAgo) };
        }

        [Fact]
        public void RatingThresholdIsTheMedianOfUsersTimesSens()
        {
            List<TorrentEntry> list = new List<TorrentEntry>
            {
                Torrent("dead", 0), Torrent("one", 1, 0, 0), Torrent("two", 1, 1, 0), Torrent("three", 2, 1), Torrent("four", 4), Torrent("big", 90, 10)
            };
            int rating = 0;
            // sens is 2 here, so the median of 3 gives a threshold of 6.
            filter.SetFilter(ref list, ref rating, 2);

            // сиды+личи без мёртвой раздачи: 1, 2, 3, 4, 100 - медиана 3, порог 3 * 2
            Assert.Equal(6, rating);
            // Only "big", with 100 users, reaches the threshold of 6; "four" has 4.
            Assert.Equal(new[] { "big" }, list.Where(t => t.Visible_PassRatingFilter).Select(t => t.name));
            // новые: сегодняшние, у которых пользователей меньше порога / sens^2 = 1.5
            Assert.Equal(new[] { "one" }, list.Where(t => t.Visible_New).Select(t => t.name));
        }

        [Fact]
        public void SensBelowOneCountsAsOne()
        {
            // Users 1, 5 and 9 have a median of 5. Since sens 0.1 counts as 1, the threshold stays
            // 5.
            List<TorrentEntry> list = new List<TorrentEntry> { Torrent("a", 1), Torrent("b", 5), Torrent("c", 9) };
            int rating = 0;
            filter.SetFilter(ref list, ref rating, 0.1);
            Assert.Equal(5, rating);
        }

        [Fact]
        public void NameTemporaryLinkAndFavouriteMarks()
        {
            filter.filter_basic.Add("Bad");
            filter.filter_protect.Add("Fav");
            // The temporary filter was last used ten days ago, so a match must refresh its time.
            filter.filter_temp.Add(new TorrentsFilterClass.FilterTmpEntry { Key = "Tmp", usedTime = DateTime.Now.AddDays(-10) });
            filter.filter_urls.Add(new TorrentsFilterClass.FilterTmpEntry { Key = "http://tracker.test/Link" });
            List<TorrentEntry> list = new List<TorrentEntry> { Torrent("Bad movie", 1), Torrent("Fav show", 1), Torrent("Tmp film", 1), Torrent("Link", 1), Torrent("Plain", 1) };
            int rating = 0;
            filter.SetFilter(ref list, ref rating);

            // A temporary filter hides by name just as a basic filter does, so both entries fail
            // the name check.
            Assert.Equal(new[] { "Bad movie", "Tmp film" }, list.Where(t => !t.Visible_PassNameFilter).Select(t => t.name));
            Assert.Equal(new[] { "Fav show" }, list.Where(t => t.Visible_Protected).Select(t => t.name));
            // The url filter key equals the "Link" entry's url, built by Torrent as the tracker
            // prefix plus the name.
            Assert.Equal(new[] { "Link" }, list.Where(t => !t.Visible_PassUrlFilter).Select(t => t.name));
            // использованный временный фильтр помечается как свежий
            Assert.True(filter.filter_temp[0].usedTime > DateTime.Now.AddMinutes(-1));
        }

        [Fact]
        public void SavedFiltersComeBackAndOldTemporaryOnesAreDropped()
        {
            filter.filter_basic.Add("basic");
            filter.filter_protect.Add("protect");
            // Ages straddle the limits: temporary entries at 24 and 26 days, url entries at 1 and
            // 30. Only the younger entry of each kind survives a reload.
            filter.filter_temp.Add(new TorrentsFilterClass.FilterTmpEntry { Key = "temp new", usedTime = DateTime.Now.AddDays(-24) });
            filter.filter_temp.Add(new TorrentsFilterClass.FilterTmpEntry { Key = "temp old", usedTime = DateTime.Now.AddDays(-26) });
            filter.filter_urls.Add(new TorrentsFilterClass.FilterTmpEntry { Key = "http://new", usedTime = DateTime.Now.AddDays(-1) });
            filter.filter_urls.Add(new TorrentsFilterClass.FilterTmpEntry { Key = "http://old", usedTime = DateTime.Now.AddDays(-30) });
            filter.SaveUserFiltres();

            filter.LoadUserFiltres();

            Assert.Equal(new[] { "basic" }, filter.filter_basic);
            Assert.Equal(new[] { "protect" }, filter.filter_protect);
            Assert.Equal(new[] { "temp new" }, filter.filter_temp.Select(t => t.Key));
            // Loading keeps the stored usedTime of a surviving entry instead of refreshing it.
            Assert.True(filter.filter_temp[0].usedTime < DateTime.Now.AddDays(-23));
            Assert.Equal(new[] { "http://new" }, filter.filter_urls.Select(t => t.Key));
        }

        [Fact]
        public void ShownCategoriesAreKeptInShowXml()
        {
            filter.ShowSet("tracker", "http://a");
            filter.ShowSet("tracker", "http://b");
            filter.ShowUnset("tracker", "http://a");

            // A new instance reads the state from disk, so this checks the saved file rather than
            // memory.
            TorrentsFilterClass loaded = new TorrentsFilterClass();
            Assert.True(loaded.ShowGet("tracker", "http://b"));
            Assert.False(loaded.ShowGet("tracker", "http://a"));
            Assert.False(loaded.ShowGet("other", "http://b"));
        }
    }
}
