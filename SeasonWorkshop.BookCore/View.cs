/*
 * Stores a saved table view: the table index plus display settings for each field, keyed by field
 * name.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace SeasonWorkshop.BookCore.Book.View {
    [Serializable]
    public class View {
        public TableView TableView { get; set; }
    }

    [Serializable]
    public class TableView {
        public int TableIndex { get; set; }
        public Dictionary<string, FieldView> Fields { get; } = new Dictionary<string, FieldView>();
    }

    [Serializable]
    public class FieldView {
        public bool Visible { get; set; }
        public string FieldName { get; set; }
        public string Caption { get; set; }
        public AggregateType Aggregate { get; set; }
        public string Format { get; set; }
        /// <summary>
        /// Starts as Unspecified, so a field is unsorted unless this is set.
        /// </summary>
        public SortOrder SortOrder { get; set; } = SortOrder.Unspecified;
    }
}
