namespace Zalrazo.Enums
{
    /// <summary>
    /// Stored as a number in the user settings, so the order stays as it is.
    /// </summary>
    public enum BookShelfView
    {
        GridView,
        ListView
    }
}
