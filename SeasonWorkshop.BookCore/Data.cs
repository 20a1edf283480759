/*
 * Holds the serializable payloads of chart, report and schedule items. ChartData and ReportData
 * pair a table index with opaque bytes. ScheduleData names fields of one table and keeps two lists
 * of ScheduleItem, each gated by its own Use flag. Color and HatchStyle come from System.Drawing,
 * whose types BookTypesBinder admits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace SeasonWorkshop.BookCore.Book.Data {
    [Serializable]
    public class ChartData {
        public int TableIndex { get; set; }
        /// <summary>
        /// Kept as an opaque byte array; this code never interprets it.
        /// </summary>
        public byte[] Chart { get; set; }
    }

    [Serializable]
    public class ReportData {
        public int TableIndex { get; set; }
        public byte[] Report { get; set; }
    }

    [Serializable]
    public class ScheduleData {
        public Guid GUID { get; set; }
        public int TableIndex { get; set; }
        public string CaptionFieldName { get; set; }
        public string ImageFieldName { get; set; }
        public string ColorFieldName { get; set; }
        public bool UseCustomLabel { get; set; }
        public bool UseCustomStatus { get; set; }
        /// <summary>
        /// Both lists are get-only and start empty, so callers add items rather than replace the
        /// list.
        /// </summary>
        public List<ScheduleItem> CustomLabel { get; } = new List<ScheduleItem>();
        public List<ScheduleItem> CustomStatus { get; } = new List<ScheduleItem>();
    }

    /// <summary>
    /// A label or a status of a schedule
    /// </summary>
    [Serializable]
    public class ScheduleItem {
        public string Caption { get; set; }
        public string Code { get; set; }
        public string MenuCaption { get; set; }
        /// <summary>
        /// A System.Drawing struct. The tests expect it written as its ToArgb integer.
        /// </summary>
        public Color Color { get; set; }
        public bool UseHatchStyle { get; set; }
        public HatchStyle HatchStyle { get; set; }
    }
}
