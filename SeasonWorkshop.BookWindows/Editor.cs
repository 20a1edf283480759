using System;
using System.Collections.Generic;

namespace SeasonWorkshop.BookWindows.Editor.Image {
    public class GalleryEditor {
        /// <summary>
        /// An image of a gallery cell, which holds a serialized ImageInfo[]
        /// </summary>
        [Serializable]
        public class ImageInfo {
            public string Name { get; set; }
            public byte[] ImageByte { get; set; }
            public System.Drawing.Size ImageSize { get; set; }
        }
    }
}

namespace SeasonWorkshop.BookWindows.Editor.String {
    [Serializable]
    public class StringListOption {
        public string Caption { get; set; }
        public bool Checked { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// The options of a string-list editor, kept in a field's control_options
    /// </summary>
    [Serializable]
    public class StringListEditor {
        public List<StringListOption> Options { get; set; } = new List<StringListOption>();
    }
}

namespace SeasonWorkshop.BookWindows.Editor.Number {
    /// <summary>
    /// The options of a progress editor, kept in a field's control_options
    /// </summary>
    [Serializable]
    public class ProgressEditor {
        public List<ProgressSectionOptions> Sections { get; set; } = new List<ProgressSectionOptions>();

        [Serializable]
        public class ProgressSectionOptions {
            public string Theme { get; set; }
            public int Value { get; set; }
        }
    }
}
