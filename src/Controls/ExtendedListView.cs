/*
 * Adds paging to ListView: when the row for the last element of an IList ItemsSource comes on
 * screen, LoadMoreCommand runs with a null parameter, so a view model can append the next page.
 */
using System.Collections;
using System.Windows.Input;
using Xamarin.Forms;

namespace EvraLor.Controls
{
    /// <summary>
    /// A ListView that runs LoadMoreCommand when its last row appears, so a list pages as it
    /// scrolls.
    /// </summary>
    public class ExtendedListView : ListView
    {
        public static readonly BindableProperty LoadMoreCommandProperty =
            BindableProperty.Create(nameof(LoadMoreCommand), typeof(ICommand), typeof(ExtendedListView));

        public ICommand LoadMoreCommand
        {
            get { return (ICommand)GetValue(LoadMoreCommandProperty); }
            set { SetValue(LoadMoreCommandProperty, value); }
        }

        public ExtendedListView()
        {
            ItemAppearing += OnItemAppearing;
        }

        void OnItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            // An ItemsSource that is not an IList, such as a plain IEnumerable or null, never
            // starts a load, and an empty list never does either.
            var items = ItemsSource as IList;
            // The == compares object references, so only the very instance at the last index
            // counts as the last row.
            if (items != null && items.Count > 0 && e.Item == items[items.Count - 1])
            {
                if (LoadMoreCommand != null && LoadMoreCommand.CanExecute(null))
                {
                    LoadMoreCommand.Execute(null);
                }
            }
        }
    }
}
