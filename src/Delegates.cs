/*
 * Declares tor2's own handler delegates with the same signatures as the System.Net and
 * System.ComponentModel handlers, callback types that take a CategoryEntry, and the HideFilterType
 * modes. Code inside namespace tor2 finds these names before the imported ones.
 */
using System.ComponentModel;
using System.Net;

namespace tor2
{
    public delegate void AsyncCompletedEventHandler(object sender, AsyncCompletedEventArgs e);

    public delegate void CategoryHideDelegate(CategoryEntry c);

    public delegate void CategoryLogonDelegate();

    public delegate void CategoryShowDelegate(CategoryEntry c);

    public delegate void CreateUserCategoryDelegate(CategoryEntry _c, string search);

    public delegate void DeleteCategoryDelegate(CategoryEntry _c);

    public delegate void DownloadDataCompletedEventHandler(object sender, DownloadDataCompletedEventArgs e);

    public delegate void DownloadStringCompletedEventHandler(object sender, DownloadStringCompletedEventArgs e);

    public delegate void UploadValuesCompletedEventHandler(object sender, UploadValuesCompletedEventArgs e);

    /// <summary>
    /// The values run from 0 for Smart to 3 for Temp, in declaration order.
    /// </summary>
    public enum HideFilterType
    {
        Smart,
        Url,
        Name,
        Temp
    }
}
