/*
 * Drives the filter dialogs end to end and checks which list each answer lands in.
 * TestFolder.Answer starts a timer that acts on the next open modal form, such as picking a list
 * entry or clicking a button by its caption. The dialog call then returns, and the using block
 * disposes the timer. Each test starts from a cleaned folder and a new TorrentsFilterClass.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace tor2.Tests
{
    public class FilterDialogsTests
    {
        /// <summary>
        /// This name yields three distinct filter variants: "Movie Title", "Фильм" and the full
        /// name.
        /// </summary>
        const string name = "Movie Title / Фильм (2020) [HD]";
        const string url = "http://tracker.test/dl/1";

        TorrentsFilterClass filter;

        public FilterDialogsTests()
        {
            TestFolder.Clean();
            filter = new TorrentsFilterClass();
        }

        [Fact]
        public void NameFilterPickedAndConfirmedLandsInBasic()
        {
            using (TestFolder.Answer(f =>
            {
                Assert.Equal("Добавление фильтра", f.Text);
                // The form holds only one ListBox and one TextBox, so the first control of each
                // type found is the right one.
                ListBox list = TestFolder.Find<ListBox>(f, l => true);
                Assert.Equal(new object[] { "Movie Title", "Фильм", name }, list.Items.Cast<object>().ToArray());
                Assert.Equal("Movie Title", TestFolder.Find<TextBox>(f, t => true).Text);
                // Changing the selection overwrites the preset text, so OK returns "Фильм" rather
                // than the default.
                list.SelectedItem = "Фильм";
                TestFolder.Click(f, "OK");
            }))
                Assert.True(filter.AddFilterDialog(name, url));

            Assert.Equal(new[] { "Фильм" }, filter.filter_basic);
        }

        [Fact]
        public void CancelAddsNothing()
        {
            using (TestFolder.Answer(f => TestFolder.Click(f, "Отмена")))
                Assert.False(filter.AddFilterDialog(name, url));

            Assert.Empty(filter.filter_basic);
            Assert.Empty(filter.filter_urls);
        }

        [Fact]
        public void TemporaryFilterLandsInTemp()
        {
            // OK without touching the list accepts the default short variant "Movie Title" as a
            // temporary filter.
            using (TestFolder.Answer(f => TestFolder.Click(f, "OK")))
                Assert.True(filter.AddFilter_TempDialog(name, url));

            Assert.Equal("Movie Title", filter.filter_temp.Single().Key);
            Assert.Empty(filter.filter_basic);
        }

        [Fact]
        public void FavouriteLandsInProtect()
        {
            using (TestFolder.Answer(f =>
            {
                // The favourite dialog gets no url, so the hide-link button must be absent.
                Assert.Null(TestFolder.Find<Button>(f, b => b.Text == "Скрыть ссылку"));
                TestFolder.Click(f, "OK");
            }))
                Assert.True(filter.AddFilter_ProtectDialog(name));

            Assert.Equal(new[] { "Movie Title" }, filter.filter_protect);
        }

        /// <summary>
        /// Runs SetFilter so every entry gets its Visible_* marks before the smart-hide calls.
        /// Appending the index makes each url unique.
        /// </summary>
        List<TorrentEntry> Torrents(params string[] names)
        {
            List<TorrentEntry> list = names.Select((n, i) => new TorrentEntry { name = n, url = url + i, seeds = 1 }).ToList();
            int rating = 0;
            filter.SetFilter(ref list, ref rating);
            return list;
        }

        [Fact]
        public void SmartHideOfTheOnlyMatchHidesTheLinkWithoutAsking()
        {
            // Only the first torrent carries this name. Smart hide must therefore hide its link
            // directly; if a dialog opened, the answer would set asked.
            List<TorrentEntry> list = Torrents(name, "Other");
            bool asked = false;
            using (TestFolder.Answer(f => { asked = true; f.Close(); }))
                Assert.True(filter.AddFilterDialog(HideFilterType.Smart, list[0], list));

            Assert.False(asked);
            Assert.Equal(list[0].url, filter.filter_urls.Single().Key);
            Assert.False(list[0].Visible_PassUrlFilter);
        }

        [Fact]
        public void SmartHideOfSeveralMatchesAsks()
        {
            // The first two names share "Movie Title", so smart hide has several matches and asks.
            List<TorrentEntry> list = Torrents(name, "Movie Title 2 / Фильм 2", "Other");
            using (TestFolder.Answer(f => TestFolder.Click(f, "OK")))
                Assert.True(filter.AddFilter_SmartDialog(list[0], list));
            Assert.Equal("Movie Title", filter.filter_temp.Single().Key);
            Assert.Empty(filter.filter_urls);

            // The hide-link button puts the second torrent's url in filter_urls and leaves
            // filter_temp at its single entry.
            using (TestFolder.Answer(f => TestFolder.Click(f, "Скрыть ссылку")))
                Assert.True(filter.AddFilter_SmartDialog(list[1], list));
            Assert.Equal(list[1].url, filter.filter_urls.Single().Key);
            Assert.Single(filter.filter_temp);
        }

        /// <summary>
        /// Saves filters "a" and "b" so the editor reads them from filters.xml. It then deletes the
        /// first row of the UserHide grid and closes with the given button.
        /// </summary>
        void EditFilters(string button)
        {
            filter.filter_basic.AddRange(new[] { "a", "b" });
            filter.SaveUserFiltres();
            using (TestFolder.Answer(f =>
            {
                DataGridView grid = TestFolder.Find<DataGridView>(f, g => ((DataTable)g.DataSource).TableName == "UserHide");
                ((DataTable)grid.DataSource).Rows[0].Delete();
                TestFolder.Click(f, button);
            }))
                filter.EditAllFiltres();
        }

        [Fact]
        public void FiltersEditorKeepsADeletedRowOutOnOk()
        {
            EditFilters("OK");
            Assert.Equal(new[] { "b" }, filter.filter_basic);
        }

        [Fact]
        public void FiltersEditorCancelKeepsTheFiles()
        {
            EditFilters("Отмена");
            Assert.Equal(new[] { "a", "b" }, filter.filter_basic);
        }
    }
}
