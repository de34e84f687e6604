public static class FigurmoGlobalSettings
{
    // Pages of the shelf (UIManager.SetupShelfSlots).
    public const int MAX_SHELF_PAGES = 4;
}
