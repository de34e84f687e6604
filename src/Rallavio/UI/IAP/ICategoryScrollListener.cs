namespace Rallavio.UI.IAP {
    /// <summary>What a category scroll asks of the screen whose items it pages through.</summary>
    public interface ICategoryScrollListener {
        bool IsBusy();
        bool CanChangeCategory();
        bool CanReloadCategory();
        int GetCategoryItemsCount(string category);
        void OnCategoryClick(string category);
    }
}
