/*
 * Keeps one shared filter text and supplies the predicate that collection views call for each
 * item. Setting the text trims it, raises a change notification and asks ThisDeviceDataContext to
 * re-apply its views.
 */
using System.Reflection;

namespace IxvaBex {
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class CollectionFilter : Notifier {
        public string _filterString = "";

        private static CollectionFilter _instance = new CollectionFilter();

        public CollectionFilter() {
        }

        public static CollectionFilter instance {
            get { return _instance; }
        }

        public string FilterString {
            get { return _filterString; }
            set
            {
                if (value == _filterString) return;
                _filterString = value.Trim();
                OnPropertyChanged("FilterString");
                ThisDeviceDataContext.instance.ReflectCollectionViewChanges();
            }
        }

        /// <summary>
        /// An empty filter admits every item. Otherwise the item is read as a HIPHost, and its own
        /// SatisfiesFilter decides.
        /// </summary>
        public bool CustomFilter(object item) {
            if (string.IsNullOrEmpty(_filterString))
                return true;

            else
            {
                HIPHost ctr = item as HIPHost;
                return ctr.SatisfiesFilter(_filterString);
            }
        }
    }
}
