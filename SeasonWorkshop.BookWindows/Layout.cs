using System;
using System.Collections.Generic;

namespace SeasonWorkshop.BookWindows.Layout {
    /// <summary>
    /// An item of the layout's drag list, kept in the book's binary settings DragItemList and DragItemListBottom
    /// </summary>
    [Serializable]
    public class DragItem {
        public string Key { get; set; }
        public string DataType { get; set; }
        public List<DragItemParameter> Parameters { get; set; } = new List<DragItemParameter>();
        public System.Drawing.Image LargeImage { get; set; }
        public System.Drawing.Image SmallImage { get; set; }

        [Serializable]
        public class DragItemParameter {
            public string Name { get; set; }
            public object Value { get; set; }
        }
    }
}
