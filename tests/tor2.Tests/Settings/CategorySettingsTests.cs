/*
 * Checks how categories are created, saved and reloaded through the static tables of
 * CategorySettingsEntry. Users create categories by searching, either from a tracker or from a
 * category with its own search template. The categories are written to categories.xml, and their
 * shown state goes to the filter's show file. ReloadFiles drops the cached tables and the filter,
 * so the next read comes from disk. This makes each check a real round trip through the files.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace tor2.Tests
{
    public class CategorySettingsTests
    {
        public CategorySettingsTests()
        {
            TestFolder.Clean();
        }

        static void ReloadFiles()
        {
            CategorySettingsEntry.ds = null;
            CategorySettingsEntry.table = null;
            CategoryEntry.filter = new TorrentsFilterClass();
        }

        [Fact]
        public void SearchMakesAShownUserCategoryKeptInTheFiles()
        {
            TrackerViewClass tracker = new TrackerViewClass("rutor") { SearchTemplate = "http://rutor.test/search/::match" };
            List<CategoryEntry> shown = new List<CategoryEntry>();
            CategoryShowDelegate onShow = c => shown.Add(c);
            // The event is static, so the handler is removed in finally to keep it from firing in
            // later tests.
            CategoryEntry.CategoryShowEvent += onShow;
            try
            {
                tracker.CreateUserCategory("dune");
            }
            finally
            {
                CategoryEntry.CategoryShowEvent -= onShow;
            }

            CategoryEntry category = tracker.categories.Single();
            Assert.Same(category, shown.Single());
            // The search text replaces ::match in the tracker's template.
            Assert.Equal("http://rutor.test/search/dune", category.Url);
            Assert.Equal("dune", category.Name);
            Assert.True(category.isUserCategory);
            Assert.True(category.Show);

            ReloadFiles();
            CategoryEntry kept = CategorySettingsEntry.GetCategories(tracker).Single();
            Assert.Equal("http://rutor.test/search/dune", kept.Url);
            Assert.True(kept.isUserCategory);
            Assert.True(kept.Show);
        }

        [Fact]
        public void DamagedCategoriesXmlIsKeptWhenTheTableIsSavedAgain()
        {
            // The XML is cut off mid-element, so loading categories.xml cannot succeed.
            string damaged = "<NewDataSet><categories><TrackerName>rutor</TrackerName><Name>Фильмы";
            File.WriteAllText("categories.xml", damaged);
            TrackerViewClass tracker = new TrackerViewClass("rutor") { SearchTemplate = "http://rutor.test/search/::match" };

            tracker.CreateUserCategory("dune");

            // The unreadable file is copied to categories.xml.bak before the new table is written.
            // The new table then holds only "dune".
            Assert.Equal(damaged, File.ReadAllText("categories.xml.bak"));
            Assert.Equal("dune", CategorySettingsEntry.GetCategories(tracker).Single().Name);
        }

        [Fact]
        public void CategorySearchCodesTheTextAndReusesTheCategory()
        {
            TrackerViewClass tracker = new TrackerViewClass("rutor");
            // With CodeSearchQuery each character is percent-encoded: 'a' becomes %61, the space
            // %20 and 'b' %62.
            tracker.categoriesParse.CodeSearchQuery = true;
            CategoryEntry parent = new CategoryEntry("Фильмы", "http://rutor.test/1", tracker, null) { SearchTemplate = "http://rutor.test/search/1/::match" };

            parent.CreateUserCategory("a b");
            // A second search with the same text reuses the existing category instead of adding
            // another.
            parent.CreateUserCategory("a b");

            Assert.Equal("http://rutor.test/search/1/%61%20%62", tracker.categories.Single().Url);
            // The new category inherits the parent's search template unchanged, placeholder
            // included.
            Assert.Equal("http://rutor.test/search/1/::match", tracker.categories.Single().SearchTemplate);
        }

        [Fact]
        public void EmptySearchUrlMakesNothing()
        {
            TrackerViewClass tracker = new TrackerViewClass("rutor") { SearchTemplate = "" };
            tracker.CreateUserCategory("");
            Assert.Empty(tracker.categories);
            // With an empty template, nothing is created and the settings table is not even
            // loaded.
            Assert.Null(CategorySettingsEntry.table);
        }

        [Fact]
        public void DeletedUserCategoryLeavesTheListAndTheTable()
        {
            TrackerViewClass tracker = new TrackerViewClass("rutor") { SearchTemplate = "http://rutor.test/search/::match" };
            tracker.CreateUserCategory("dune");
            CategoryEntry category = tracker.categories.Single();

            category.Delete();

            Assert.Empty(tracker.categories);
            Assert.False(category.Show);
            ReloadFiles();
            Assert.Empty(CategorySettingsEntry.GetCategories(tracker));
            // Deleting also clears the shown state, so after a reload the url is no longer marked
            // shown.
            Assert.False(CategoryEntry.filter.ShowGet("rutor", "http://rutor.test/search/dune"));
        }

        [Fact]
        public void LogonWithCacheTakesTheCategoriesFromCategoriesXml()
        {
            // These entries are saved by SaveTable below without an explicit Rows.Add.
            new CategorySettingsEntry { TrackerName = "rutor", Name = "Фильмы", Url = "http://rutor.test/1" };
            new CategorySettingsEntry { TrackerName = "rutor", Name = "Музыка", Url = "http://rutor.test/2" };
            new CategorySettingsEntry { TrackerName = "other", Name = "Игры", Url = "http://other.test/3" };
            CategorySettingsEntry.SaveTable();
            CategoryEntry.filter.ShowSet("rutor", "http://rutor.test/2");
            ReloadFiles();

            TrackerViewClass tracker = new TrackerViewClass("rutor");
            // With cache set, Logon takes this tracker's categories from categories.xml in saved
            // order, skipping the "other" row. Show comes from the show file, where only the
            // second url was set.
            tracker.categoriesParse.cache = true;
            tracker.Logon();

            Assert.True(tracker.setLogon.Logon);
            Assert.Equal(new[] { "Фильмы", "Музыка" }, tracker.categories.Select(c => c.Name));
            Assert.Equal(new[] { false, true }, tracker.categories.Select(c => c.Show));
        }

        [Fact]
        public void FilterSettingsDefaultToOnAndDefaultFilterKeepsEachType()
        {
            // A blank entry has every visibility flag on, is not a user category, and uses Smart
            // as its default filter.
            CategorySettingsEntry empty = new CategorySettingsEntry();
            Assert.True(empty.Visible_PassNameFilter && empty.Visible_Protected && empty.Visible_PassUrlFilter
                && empty.Visible_PassRatingFilter && empty.Visible_ShowNew && empty.Expanded);
            Assert.False(empty.isUserCategory);
            Assert.Equal(HideFilterType.Smart, empty.defaultFilter);

            List<HideFilterType> types = new List<HideFilterType> { HideFilterType.Smart, HideFilterType.Url, HideFilterType.Name, HideFilterType.Temp };
            foreach (HideFilterType type in types)
                new CategorySettingsEntry { TrackerName = "rutor", Url = type.ToString(), defaultFilter = type, Visible_ShowNew = false };
            CategorySettingsEntry.SaveTable();
            ReloadFiles();

            List<CategoryEntry> loaded = CategorySettingsEntry.GetCategories(new TrackerViewClass("rutor"));
            Assert.Equal(types, loaded.Select(c => c.defaultFilter));
            Assert.All(loaded, c => Assert.False(c.Visible_ShowNew));
        }
    }
}
