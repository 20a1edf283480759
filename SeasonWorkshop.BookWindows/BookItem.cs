using System;
using SeasonWorkshop.BookCore;

namespace SeasonWorkshop.BookWindows.BookItem.View {
    /// <summary>
    /// A saved view; Data holds a serialized SeasonWorkshop.BookCore.Book.View.View
    /// </summary>
    [Serializable]
    public class View {
        public byte[] Data { get; set; }
    }
}

namespace SeasonWorkshop.BookWindows.BookItem.Chart {
    /// <summary>
    /// A saved chart; Data holds a serialized ChartData
    /// </summary>
    [Serializable]
    public class Chart : BinaryObject {
        public byte[] Data { get; set; }
    }
}

namespace SeasonWorkshop.BookWindows.BookItem.Report {
    /// <summary>
    /// A saved report; Data holds a serialized ReportData
    /// </summary>
    [Serializable]
    public class Report : BinaryObject {
        public byte[] Data { get; set; }
    }
}

namespace SeasonWorkshop.BookWindows.BookItem.Schedule {
    /// <summary>
    /// A saved schedule; Data holds a serialized ScheduleData
    /// </summary>
    [Serializable]
    public class Schedule {
        public byte[] Data { get; set; }
    }
}
