// Stand-in for the DevExpress checked combo box editor item: it only keeps the items it is given, no UI.
using System.Collections.Generic;

namespace DevExpress.XtraEditors.Repository
{
    public class RepositoryItemCheckedComboBoxEdit
    {
        public CheckedItems Items { get; } = new CheckedItems();

        public class CheckedItems : List<KeyValuePair<object, string>>
        {
            public void Add(object value, string description) { Add(new KeyValuePair<object, string>(value, description)); }
        }
    }
}
