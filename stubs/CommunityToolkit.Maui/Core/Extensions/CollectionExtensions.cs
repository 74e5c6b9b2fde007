/*
 * Stands in for CommunityToolkit.Maui: copies a sequence into a new ObservableCollection.
 */
using System.Collections.ObjectModel;

namespace CommunityToolkit.Maui.Core.Extensions
{
    public static class CollectionExtensions
    {
        public static ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> items)
        {
            return new ObservableCollection<T>(items);
        }
    }
}
