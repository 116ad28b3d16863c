/*
 * Three parameterless void delegate types in tor2.Lib.
 */
namespace tor2.Lib
{
    public delegate void NeedRefreshAllDelegate();

    public delegate void NeedReloadCategoriesDelegate();

    public delegate void NeedReloadTrackersDelegate();
}
