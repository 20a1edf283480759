/*
 * Tests the converter and the book exports from end to end. Files supplies temp paths,
 * BinaryFormatter serialization and XML helpers. ConvertTests serializes an item to a file, runs
 * Converter on it and checks the XML it writes. BookExportTests builds an SQLite book file whose
 * book_settings row "$_book" holds a serialized Book, then opens it with BookToXml and runs one
 * export.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Xml;
using Converter21;
using Mono.Data.Sqlite;
using SeasonWorkshop.BookCore.Book;
using SeasonWorkshop.BookCore.Book.Data;
using SeasonWorkshop.BookCore.Book.DefaultValue;
using SeasonWorkshop.BookCore.Book.View;
using SeasonWorkshop.BookWindows.Editor.Number;
using SeasonWorkshop.BookWindows.Editor.String;
using SeasonWorkshop.BookWindows.Layout;
using Xunit;
using Form = System.Windows.Forms.Form;
using ImageInfo = SeasonWorkshop.BookWindows.Editor.Image.GalleryEditor.ImageInfo;

public static class Files {
    public static string Temp(string pExtension) {
        // A fresh Guid name keeps parallel tests from colliding. The files are not deleted
        // afterwards.
        return Path.Combine(Path.GetTempPath(), Guid.NewGuid() + pExtension);
    }

    public static byte[] Serialize(object pObject) {
        using (MemoryStream ms = new MemoryStream()) {
            new BinaryFormatter().Serialize(ms, pObject);
            return ms.ToArray();
        }
    }

    public static XmlDocument Load(string pFile) {
        XmlDocument doc = new XmlDocument();
        doc.Load(pFile);
        return doc;
    }

    /// <summary>
    /// The texts of the nodes at pPath below pNode (its child elements by default), joined by "|"
    /// </summary>
    public static string Texts(XmlNode pNode, string pPath = "*") {
        // For a node with children <a>1</a><b>x</b> this gives "1|x". Empty children still add a
        // separator, so a value like "button|Button||" comes from two empty elements.
        return string.Join("|", pNode.SelectNodes(pPath).Cast<XmlNode>().Select(n => n.InnerText));
    }
}

public class ConvertTests {
    private static XmlDocument ConvertItem(object pItem, string pType) {
        // The type string is passed through unchanged. The tests pass "chart", "REPORT" and
        // "schedule" in mixed case.
        string input = Files.Temp(".bin"), output = Files.Temp(".xml");
        File.WriteAllBytes(input, Files.Serialize(pItem));
        new Converter(input, output, pType).StartConvert();
        return Files.Load(output);
    }

    [Fact]
    public void ViewListsVisibleFieldsOnly() {
        var view = new SeasonWorkshop.BookCore.Book.View.View { TableView = new TableView { TableIndex = 2 } };
        view.TableView.Fields["price"] = new FieldView { Visible = true, FieldName = "price", Caption = "Price", Aggregate = AggregateType.Sum, Format = "0.00", SortOrder = SortOrder.Descending };
        // The hidden field is expected to produce no FieldList, which leaves exactly one
        // FieldList.
        view.TableView.Fields["cost"] = new FieldView { Visible = false, FieldName = "cost" };

        XmlDocument doc = ConvertItem(new SeasonWorkshop.BookWindows.BookItem.View.View { Data = Files.Serialize(view) }, "View");

        Assert.Equal("2", doc.SelectSingleNode("/root/TableIndex").InnerText);
        XmlNodeList lists = doc.SelectNodes("/root/FieldLists/FieldList");
        Assert.Equal(1, lists.Count);
        // Checks the child texts in order: field name, caption, aggregate name, format and sort
        // order name.
        Assert.Equal("price|Price|Sum|0.00|Descending", Files.Texts(lists[0]));
    }

    [Fact]
    public void ChartGivesItsTableAndChartData() {
        // ChartData is serialized into Chart.Data, and the Chart itself is serialized again,
        // giving two layers. The result is expected as the table index followed by an encoded form
        // of the three bytes.
        var chart = new SeasonWorkshop.BookWindows.BookItem.Chart.Chart { Data = Files.Serialize(new ChartData { TableIndex = 3, Chart = new byte[] { 1, 2, 3 } }) };
        Assert.Equal("3|AQID", Files.Texts(ConvertItem(chart, "chart").DocumentElement));
    }

    [Fact]
    public void ReportGivesItsTableAndReportData() {
        var report = new SeasonWorkshop.BookWindows.BookItem.Report.Report { Data = Files.Serialize(new ReportData { TableIndex = 4, Report = new byte[] { 4, 5 } }) };
        Assert.Equal("4|BAU=", Files.Texts(ConvertItem(report, "REPORT").DocumentElement));
    }

    [Fact]
    public void ScheduleGivesItsFieldsLabelsAndStatuses() {
        var data = new ScheduleData { GUID = Guid.NewGuid(), TableIndex = 1, CaptionFieldName = "title", ImageFieldName = "photo", ColorFieldName = "tint", UseCustomLabel = true };
        data.CustomLabel.Add(new ScheduleItem { Caption = "Work", Code = "W", MenuCaption = "&Work", Color = Color.Red, UseHatchStyle = true, HatchStyle = HatchStyle.DiagonalCross });
        data.CustomLabel.Add(new ScheduleItem { Caption = "Rest", Code = "R", MenuCaption = "&Rest", Color = Color.Blue });
        data.CustomStatus.Add(new ScheduleItem { Caption = "Busy", Code = "B", MenuCaption = "&Busy", Color = Color.Black, HatchStyle = HatchStyle.Vertical });

        XmlDocument doc = ConvertItem(new SeasonWorkshop.BookWindows.BookItem.Schedule.Schedule { Data = Files.Serialize(data) }, "schedule");

        // Only the first seven children are checked. UseCustomLabel true is written as "1" and
        // UseCustomStatus false as "0".
        Assert.Equal(data.GUID + "|1|title|photo|tint|1|0", Files.Texts(doc.DocumentElement, "*[position() <= 7]"));
        XmlNodeList labels = doc.SelectNodes("/root/Labels/Label");
        Assert.Equal(2, labels.Count);
        // The colour is compared as its ToArgb integer and the hatch style by its enum name.
        Assert.Equal("Work|W|&Work|" + Color.Red.ToArgb() + "|1|DiagonalCross", Files.Texts(labels[0]));
        // The status has UseHatchStyle false, which gives "0", yet its HatchStyle is still
        // written.
        Assert.Equal("Busy|B|&Busy|" + Color.Black.ToArgb() + "|0|Vertical", Files.Texts(doc.SelectSingleNode("/root/Statuses/Status")));
    }

    [Fact]
    public void NothingToConvertGivesAnEmptyRootOrNoFile() {
        // Each item has null Data. Even when the type string does not match the item class, as
        // with "view" for a Schedule, an empty root is expected.
        Assert.Equal(0, ConvertItem(new SeasonWorkshop.BookWindows.BookItem.Chart.Chart(), "chart").DocumentElement.ChildNodes.Count);
        Assert.Equal(0, ConvertItem(new SeasonWorkshop.BookWindows.BookItem.Schedule.Schedule(), "view").DocumentElement.ChildNodes.Count);
        Assert.Equal(0, ConvertItem(new SeasonWorkshop.BookWindows.BookItem.View.View(), "enquiry").DocumentElement.ChildNodes.Count);
    }

    /// <summary>
    /// Converts on a thread of its own, closing the error dialogs that it shows; gives the exit code that it sets
    /// </summary>
    private static int ConvertClosingDialogs(string pInput, string pOutput) {
        // Environment.ExitCode is process-wide, so it is cleared before the run so that a leftover
        // value does not count.
        Environment.ExitCode = 0;
        // The converter runs on its own thread because the error dialogs it shows would otherwise
        // block this one.
        Thread convert = new Thread(new Converter(pInput, pOutput, "view").StartConvert);
        convert.Start();
        while (!convert.Join(100)) {
            // Every 100 ms, each open form is closed through BeginInvoke on its own UI thread.
            // ToList copies OpenForms first, because closing a form changes that collection.
            foreach (Form dialog in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList()) dialog.BeginInvoke(new Action(dialog.Close));
        }
        int exitCode = Environment.ExitCode;
        // Reset after reading, so later tests start from 0.
        Environment.ExitCode = 0;
        return exitCode;
    }

    [Fact]
    public void MissingInputOrAnotherTypeIsAnErrorWithExitCodeOne() {
        string output = Files.Temp(".xml"), foreign = Files.Temp(".bin");
        // A fresh temp path that was never written, so the input file is missing.
        Assert.Equal(1, ConvertClosingDialogs(Files.Temp(".bin"), output));
        Assert.False(File.Exists(output));

        // A serialized object of a type other than the item is also expected to fail with exit
        // code 1 and to write no output.
        File.WriteAllBytes(foreign, Files.Serialize(new Version(1, 2)));
        Assert.Equal(1, ConvertClosingDialogs(foreign, output));
        Assert.False(File.Exists(output));
    }
}

public class BookExportTests {
    /// <summary>
    /// A book file as the VistaDB stand-in keeps it; pSql runs after, with @p1... bound to pValues
    /// </summary>
    private static string MakeBook(Book pBook, string pSql = "", params object[] pValues) {
        string file = Files.Temp(".book");
        using (SqliteConnection conn = new SqliteConnection("Data Source=" + file)) {
            conn.Open();
            SqliteCommand cmd = new SqliteCommand("create table book_settings (setting_key text, string_value text, binary_value blob);"
                + "insert into book_settings values ('$_book', null, @p0);" + pSql, conn);
            cmd.Parameters.AddWithValue("@p0", Files.Serialize(pBook));
            // Extra values bind from @p1 onward, because @p0 is taken by the book. For example,
            // two values bind @p1 and @p2.
            for (int i = 0; i < pValues.Length; i++) cmd.Parameters.AddWithValue("@p" + (i + 1), pValues[i]);
            cmd.ExecuteNonQuery();
        }
        return file;
    }

    private static Book BookOf(params Table[] pTables) {
        Book book = new Book();
        // Keys the tables by their own Index. A later table with the same index replaces the
        // earlier one.
        foreach (Table table in pTables) book.Tables[table.Index] = table;
        return book;
    }

    private static Table TableOf(int pIndex, params Field[] pFields) {
        Table table = new Table { Index = pIndex };
        // Keys the fields by name, so duplicate names keep only the last field.
        foreach (Field field in pFields) table.Fields[field.Name] = field;
        return table;
    }

    private static XmlDocument Export(string pBook, Func<BookToXml, string, bool> pExport) {
        string output = Files.Temp(".xml");
        BookToXml bookToXml = new BookToXml();
        bookToXml.OpenBook(pBook);
        // Fails the test unless the export reports success.
        Assert.True(pExport(bookToXml, output));
        return Files.Load(output);
    }

    [Fact]
    public void LayoutListGivesMainLayoutsNamedLayoutsAndDragItems() {
        Table first = TableOf(0), second = TableOf(1), tenth = TableOf(10);
        // Only the first table gets the three main layout settings; the second table is expected
        // to yield just its index.
        first.BinarySettings["card_layout", null] = new byte[] { 1 };
        first.BinarySettings["browse_layout", null] = new byte[] { 2 };
        first.BinarySettings["wizard_layout", null] = new byte[] { 3 };
        Book book = BookOf(first, second, tenth);
        var items = new List<DragItem> {
            new DragItem { Key = "field.price.0", DataType = "SeasonWorkshop.BookWindows.Layout.FieldItem", LargeImage = new Bitmap(4, 4) },
            new DragItem { Key = "button", DataType = "Button" }
        };
        items[0].Parameters.Add(new DragItem.DragItemParameter { Name = "Caption", Value = "Price" });
        items[0].Parameters.Add(new DragItem.DragItemParameter { Name = "hint", Value = "The price" });
        items[0].Parameters.Add(new DragItem.DragItemParameter { Name = "action", Value = 7 });
        book.BinarySettings["DragItemList", null] = Files.Serialize(items);

        // The two rows keyed '$_layout_0_Mine' are expected to merge into one layout named Mine
        // for table 0, while '$_layout_10_Wide' belongs to table 10. @p1 is reused by two rows.
        XmlDocument doc = Export(MakeBook(book, "insert into book_settings values ('$_layout_0_Mine', 'grid', @p1), ('$_layout_0_Mine', 'card', @p2), ('$_layout_10_Wide', 'grid', @p1);", new byte[] { 4 }, new byte[] { 5 }), (b, f) => b.ExportLayoutList(f));

        XmlNodeList mains = doc.SelectNodes("/root/Layouts/MainLayout");
        // Expects table 0's index followed by its card, browse and wizard layout bytes in that
        // order.
        Assert.Equal("0|AQ==|Ag==|Aw==", Files.Texts(mains[0]));
        Assert.Equal("1", Files.Texts(mains[1]));
        Assert.Equal("Mine|0|BA==|BQ==", Files.Texts(doc.SelectSingleNode("/root/Layouts/Layout")));
        Assert.Equal("Mine|Wide", Files.Texts(doc, "/root/Layouts/Layout/Name"));
        XmlNodeList dragged = doc.SelectNodes("/root/DragItems/DragItemList/Item");
        Assert.Equal(2, dragged.Count);
        // The key is expected to lose its trailing ".0" and the data type to lose its namespace,
        // followed by the three parameter values.
        Assert.Equal("field.price|FieldItem|Price|The price|7", Files.Texts(dragged[0], "*[position() <= 5]"));
        Assert.NotEmpty(dragged[0].SelectSingleNode("LargeImage").InnerText);
        // The button has no parameters or images, so only empty texts follow its key and type.
        Assert.Equal("button|Button||", Files.Texts(dragged[1]));
        // The book has no DragItemListBottom setting, so no such element is expected.
        Assert.Null(doc.SelectSingleNode("/root/DragItems/DragItemListBottom"));
    }

    [Fact]
    public void FieldTypeGivesControlOptionsLookupDefaultPatternAndAggregate() {
        Field options = new Field { Name = "choice", UniqueID = 11, ControlEnabled = true, ControlClassName = "StringListEditor" };
        // control_options holds a dictionary of editor options keyed by class name. Each entry is
        // expected to become one Editor element.
        var editors = new Dictionary<string, object> {
            { "StringListEditor", new StringListEditor { Options = { new StringListOption { Caption = "Yes", Checked = true, Value = "Y" } } } },
            { "ProgressEditor", new ProgressEditor { Sections = { new ProgressEditor.ProgressSectionOptions { Theme = "red", Value = 50 } } } }
        };
        options.BinarySettings["control_options", null] = Files.Serialize(editors);
        Field foreign = new Field { Name = "version" };
        // This field's control_options holds only a Version, and the export is expected to give it
        // an empty options collection.
        foreign.BinarySettings["control_options", null] = Files.Serialize(new Dictionary<string, object> { { "Version", new Version(1, 2) } });
        Field lookup = new Field { Name = "customer", UniqueID = 12, Size = 40 };
        lookup.Lookup = new Lookup(lookup) { Enabled = true, FilePath = "c.book", TableIndex = 2, LookupKeyField = "id", FilterEnabled = true, AdvanceFilter = "a > 1" };
        lookup.Lookup.FieldMappings["name"] = "customer_name";
        lookup.Lookup.ReplacementList["tel"] = new LookupReplacement { FieldName = "phone", Expression = "[tel]" };
        // The default's Data holds a serialized AutoIncrement, from which the pattern and reset
        // pattern are expected to come.
        Field serial = new Field { Name = "serial", DefaultOptions = new Default { Enabled = true, Data = Files.Serialize(new AutoIncrement { DefaultPattern = "A{0000}", ResetPattern = "yyyy" }) } };
        Field total = new Field { Name = "total", BaseType = FieldBaseType.Number, ExpressionType = ExpressionType.Expression, ExpressionString = "[a]+1", DetailAggregate = new DetailAggregate { DetailTableIndex = 3, FieldName = "amount", Aggregate = AggregateType.Sum } };

        XmlDocument doc = Export(MakeBook(BookOf(TableOf(5, options, lookup, serial, total, foreign))), (b, f) => b.ExportFieldType(f));

        XmlNodeList fields = doc.SelectNodes("/root/Fields/Field");
        Assert.Equal(5, fields.Count);
        // Traces as UniqueID 11, table index 5, the name, BaseType String by default, Size 0,
        // ExpressionType None, an empty expression, ControlEnabled as 1 and the class name.
        Assert.Equal("11|5|choice|String|0|None||1|StringListEditor", Files.Texts(fields[0], "*[position() <= 9]"));
        Assert.Equal("StringListEditor|Yes|True|Y", Files.Texts(fields[0], "FieldControlOptionsCollection/Editor[Class='StringListEditor']//text()"));
        Assert.Equal("ProgressEditor|red|50", Files.Texts(fields[0], "FieldControlOptionsCollection/Editor[Class='ProgressEditor']//text()"));
        // Expects the lookup's settings, then each mapping pair and each replacement's key, field
        // and expression, then the filter flag and the filter text.
        Assert.Equal("1|c.book|2|id|name|customer_name|tel|phone|[tel]|1|a > 1", Files.Texts(fields[1], "*[starts-with(name(), 'FieldLookup')]//text()"));
        Assert.Equal("1|A{0000}|yyyy", Files.Texts(fields[2], "FieldDefaultPatternEnabled|FieldDefaultPattern|FieldResetPattern"));
        Assert.Equal("Number|Expression|[a]+1|3|amount|Sum", Files.Texts(fields[3], "FieldType|FieldExpressionType|FieldExpressionString|*[starts-with(name(), 'FieldAggregate')]"));
        Assert.Equal("", Files.Texts(fields[4], "FieldControlOptionsCollection/*"));
    }

    [Fact]
    public void ImageGalleryGivesTheItemsOfGalleryCells() {
        Table table = TableOf(0, new Field { Name = "photo", BaseType = FieldBaseType.Binary }, new Field { Name = "title" });
        var gallery = new[] {
            new ImageInfo { Name = "a.png", ImageByte = new byte[] { 1, 2 }, ImageSize = new Size(10, 20) },
            new ImageInfo { Name = "b.png", ImageByte = new byte[] { 3 }, ImageSize = new Size(30, 40) }
        };
        byte[] png;
        using (MemoryStream ms = new MemoryStream()) {
            new Bitmap(2, 2).Save(ms, ImageFormat.Png);
            png = ms.ToArray();
        }

        // Row 1's photo holds a serialized ImageInfo[] gallery, row 2's holds a plain PNG, and row
        // 3's photo is null. All three rows are expected to appear.
        XmlDocument doc = Export(MakeBook(BookOf(table), "create table table_0 (_auto_id integer, photo blob, title text);"
            + "insert into table_0 values (1, @p1, 'x'), (2, @p2, 'y'), (3, null, 'z');", Files.Serialize(gallery), png), (b, f) => b.ExportImageGallery(f));

        XmlNodeList rows = doc.SelectNodes("/root/ImageGallery/Table/Row");
        Assert.Equal(3, rows.Count);
        XmlNodeList items = rows[0].SelectNodes("Fields/Field/GalleryItems/GalleryItem");
        Assert.Equal("a.png|AQI=|10|20", Files.Texts(items[0]));
        Assert.Equal("b.png|Aw==|30|40", Files.Texts(items[1]));
        // The PNG row is expected to give only its _auto_id and the field name, with no gallery
        // items.
        Assert.Equal("2|photo", Files.Texts(rows[1], ".//text()"));
        // The null-photo row gives only its id. TrimEnd drops the separators left by empty
        // children.
        Assert.Equal("3", Files.Texts(rows[2]).TrimEnd('|'));
    }

    [Fact]
    public void FailingExportGivesExitCodeOne() {
        // The book declares a Binary field but has no table_0 data table, so the gallery export is
        // expected to fail.
        string book = MakeBook(BookOf(TableOf(0, new Field { Name = "photo", BaseType = FieldBaseType.Binary })));
        string output = Files.Temp(".xml"), log = Files.Temp(".log");
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Converter21.exe");
        string[] runs = {
            string.Format("\"{0}\" \"{1}\" \"{2}\" Book_Image_Gallery \"{3}\"", exe, book, output, log),
            string.Format("\"{0}\" \"{1}\" \"{2}\" book_layout_list", exe, book, Path.Combine(Files.Temp(""), "layouts.xml"))
        };

        foreach (string arguments in runs) {
            // Runs the built executable as a separate process so that its exit code can be read.
            using (Process run = Process.Start(new ProcessStartInfo("mono", arguments) { UseShellExecute = false })) {
                Assert.True(run.WaitForExit(60000));
                Assert.Equal(1, run.ExitCode);
            }
        }
        // Expects the log entry to start with a bracketed timestamp and a tag, followed by the
        // SQLite error for the missing table.
        Assert.Matches(@"^\[\d{4}/\d\d/\d\d \d\d:\d\d:\d\d\] \(ver21\) ex:gallery[\s\S]*no such table: table_0", File.ReadAllText(log));
        Assert.False(File.Exists(output));
    }

    [Fact]
    public void BookWithNoTablesWritesNothing() {
        // A book with no tables is expected to make every export return false and write no file.
        string book = MakeBook(new Book());
        var exports = new Func<BookToXml, string, bool>[] { (b, f) => b.ExportLayoutList(f), (b, f) => b.ExportFieldType(f), (b, f) => b.ExportImageGallery(f) };
        foreach (var export in exports) {
            string output = Files.Temp(".xml");
            // Each export gets a fresh BookToXml, so no state carries over between exports.
            BookToXml bookToXml = new BookToXml();
            bookToXml.OpenBook(book);
            Assert.False(export(bookToXml, output));
            Assert.False(File.Exists(output));
        }
    }
}
