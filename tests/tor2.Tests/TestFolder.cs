using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

// Программа держит статические таблицы и файлы в текущей папке: тесты идут по одному.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tor2.Tests
{
    /// <summary>
    /// Текущая папка тестов (папка сборки с settings.xsd и categories.xsd) без сохранённых файлов программы.
    /// </summary>
    public static class TestFolder
    {
        public static void Clean()
        {
            // These are the files the program saves in the current folder. File.Delete does not
            // fail on a missing file, so cleaning an already clean folder works.
            foreach (string file in new[] { "settings.xml", "categories.xml", "filters.xml", "filters_url.xml", "show.xml", "categories.xml.bak", "settings.xml.bak" })
                File.Delete(file);
            foreach (string file in Directory.GetFiles(".", "*.cache"))
                File.Delete(file);
            // The static tables are cleared so that no test sees data left by another.
            TrackerSettingsEntry.ds = null;
            TrackerSettingsEntry.table = null;
            CategorySettingsEntry.ds = null;
            CategorySettingsEntry.table = null;
            CategoryEntry.filter = new TorrentsFilterClass();
        }

        /// <summary>
        /// Отвечает на следующий модальный диалог Windows Forms из таймера его цикла сообщений.
        /// </summary>
        public static Timer Answer(Action<Form> answer)
        {
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                // Ticks run on the message loop of the open dialog. Until the dialog appears there
                // is no form, so polling goes on every 50 ms.
                if (Application.OpenForms.Count == 0)
                    return;
                // The timer stops before answering so the same dialog is answered only once.
                timer.Stop();
                // The newest open form is the dialog being answered.
                answer(Application.OpenForms[Application.OpenForms.Count - 1]);
            };
            timer.Start();
            return timer;
        }

        /// <summary>
        /// Depth first, returning the first match in control order, or null when nothing matches.
        /// </summary>
        public static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T && match((T)c))
                    return (T)c;
                T inner = Find(c, match);
                if (inner != null)
                    return inner;
            }
            return null;
        }

        public static void Click(Form form, string text)
        {
            // Throws NullReferenceException when no button has this text.
            Find<Button>(form, b => b.Text == text).PerformClick();
        }
    }
}
