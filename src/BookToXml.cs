/*
 * Reads a book database file and writes selected parts of it out as XML files. OpenBook must run
 * first: it fills two shared fields, the open database and the book schema read from it. Each
 * Export method checks that schema and writes nothing unless it loaded and has at least one table.
 * Each export builds an XmlDocument under a "root" element by walking tables and fields and
 * appending children through Converter.AddElementString, then replaces the target file. Binary
 * blobs are written as Base64, and serialized blobs are read back with BinaryFormatter using the
 * book's type binder. Dispose closes the database.
 */
namespace Converter21 {
   using System;
   using System.Collections.Generic;
   using System.ComponentModel;
   using System.Data;
   using System.IO;
   using System.Xml;

   /// <summary>
   /// Holds one opened book across calls. If an Export method runs before OpenBook, or after
   /// OpenBook failed, _BookObject is still null, so the method returns false and writes no file.
   /// </summary>
   public class BookToXml: IDisposable {
      /// <summary>
      /// Open database handle. ExportImageGallery uses it for SQL queries and ExportLayoutList uses
      /// it for custom settings; Dispose closes it. It stays null until the constructor call in
      /// OpenBook succeeds.
      /// </summary>
      private SeasonWorkshop.BookCore.VistaDBBook.BookDB _BookDB = null;
      /// <summary>
      /// Parsed book schema (tables, fields, binary settings) read from _BookDB. Every Export
      /// method reads it, and it stays null if OpenBook failed at either step.
      /// </summary>
      private SeasonWorkshop.BookCore.Book.Book _BookObject = null;

      /// <summary>
      /// No exception leaves this method. On failure the error is shown, logged with the prefix
      /// "ex:open:", and the process exit code is set to 1. If the database opens but ReadBook
      /// throws, _BookDB stays assigned while _BookObject stays null, so Dispose can still close
      /// the database.
      /// </summary>
      public void OpenBook(string pFile) {
         try {
            _BookDB = new SeasonWorkshop.BookCore.VistaDBBook.BookDB(pFile, "", false);
            // The schema is read through the database object opened on the previous line, so the
            // two steps must stay in this order.
            _BookObject = SeasonWorkshop.BookCore.VistaDBBook.BookSchema.ReadBook(_BookDB);
         }
         catch (System.Exception e) {
            Common.ShowError("Cannot open the file!\n" + e.Message);
            Environment.ExitCode = 1;
            Program.WriteLog("ex:open:" + e.Message);
         }
      }
      #region GallertStore sample

      /// <summary>
      /// Writes root/ImageGallery/Table elements, one per table. Under each table it writes a Row
      /// for every record, with the record's non-null binary fields. A blob that is a serialized
      /// gallery list is expanded into GalleryItems. Returns true only when the file was saved.
      /// </summary>
      public bool ExportImageGallery(string pFile) {
         bool result = false;

         if ((null != _BookObject) && (_BookObject.Tables.Count > 0)) {
            //| Create the XML document 
            XmlDocument doc = new XmlDocument();
            // The document is still empty here, so DocumentElement is null and the declaration
            // becomes the first node. The root element is appended after it.
            doc.InsertBefore(doc.CreateXmlDeclaration("1.0", "utf-8", null), doc.DocumentElement);
            XmlElement root, tables;
            root = doc.CreateElement("root");
            doc.AppendChild(root);
            tables = Converter.AddElementString("ImageGallery", "", root);

            foreach (SeasonWorkshop.BookCore.Book.Table tbl in _BookObject.Tables.Values) {
               XmlElement tableNode;
               // A Table element is added for every table, so a table with no binary fields
               // appears with only its Index.
               tableNode = Converter.AddElementString("Table", "", tables);
               Converter.AddElementString("Index", tbl.Index.ToString(), tableNode);

               List<string> listField = new List<string>();
               List<string> queryField = new List<string>();
               foreach (SeasonWorkshop.BookCore.Book.Field field in tbl.Fields.Values) {
                  // Only Binary base-type fields can hold image or gallery data; all other fields
                  // are left out of both the query and the output.
                  if (field.BaseType == SeasonWorkshop.BookCore.Book.FieldBaseType.Binary) { //find fields that store the image data
                     listField.Add(field.Name);
                     // Square brackets let field names that contain spaces or clash with SQL words
                     // be used in the select list.
                     queryField.Add(string.Format("[{0}]", field.Name));
                  }
               }

               if (listField.Count > 0) {
                  //| Assemble the Row node & sub rows
                  string query;
                  // For example, a table whose binary fields are Photo and Logo gives "select
                  // _auto_id, [Photo],[Logo] from <table name>". The _auto_id column is written
                  // back as each row's ID.
                  query = string.Format("select _auto_id, {1} from {0}", tbl.GetTableName(), string.Join(",", queryField.ToArray()));

                  // The adapter runs on the connection returned by GetBookSql(true). All matching
                  // rows are loaded into the DataTable before any XML is written, and the adapter
                  // is disposed once Fill returns.
                  VistaDB.Provider.VistaDBDataAdapter adp = new VistaDB.Provider.VistaDBDataAdapter(query, _BookDB.GetBookSql(true).Connection);
                  DataTable dt = new DataTable();
                  adp.Fill(dt);
                  adp.Dispose();

                  foreach (DataRow dr in dt.Rows) {
                     XmlElement rowNode;
                     rowNode = Converter.AddElementString("Row", "", tableNode);
                     Converter.AddElementString("ID", dr["_auto_id"].ToString(), rowNode);

                     XmlElement fieldsNode;
                     fieldsNode = Converter.AddElementString("Fields", "", rowNode);
                     foreach (string field in listField) {
                        // Database nulls, and values that are not byte arrays, produce no Field
                        // element, so a Row can end up with an empty Fields node.
                        if (!dr.IsNull(field)) {
                           if (dr[field] is byte[]) {
                              byte[] fieldValue;

                              fieldValue = (byte[])dr[field];
                              if (fieldValue != null) {
                                 XmlElement fieldNode;
                                 fieldNode = Converter.AddElementString("Field", "", fieldsNode);
                                 Converter.AddElementString("Name", field, fieldNode);
                                 // Each blob is tested two ways: first as a plain image file, then
                                 // as a serialized array of gallery ImageInfo objects.
                                 using (MemoryStream ms = new MemoryStream(fieldValue)) {
                                    System.Runtime.Serialization.Formatters.Binary.BinaryFormatter fmt = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                                    fmt.Binder = new SeasonWorkshop.BookCore.BookTypesBinder();
                                    try {
                                       // If the bytes load as an image, the image is disposed at
                                       // once and nothing more is written. A plain picture
                                       // therefore leaves a Field with only its Name. The gallery
                                       // path runs only when FromStream throws.
                                       using (System.Drawing.Image img = System.Drawing.Image.FromStream(ms)) { }
                                    }
                                    catch (System.Exception) {
                                       // FromStream may have read from the stream, so it is
                                       // rewound before deserializing from the start.
                                       ms.Position = 0;
                                       try {
                                          // The "as" cast yields null for any other serialized
                                          // type, and an empty array is also skipped, so neither
                                          // case adds a GalleryItems element.
                                          var ls = fmt.Deserialize(ms) as SeasonWorkshop.BookWindows.Editor.Image.GalleryEditor.ImageInfo[];
                                          if (ls != null && ls.Length > 0) {
                                             XmlElement imgsNode;
                                             imgsNode = Converter.AddElementString("GalleryItems", "", fieldNode);
                                             foreach (SeasonWorkshop.BookWindows.Editor.Image.GalleryEditor.ImageInfo ii in ls) {
                                                // Gallery entries without image bytes are skipped.
                                                // Each remaining entry gets Name, Base64 Image,
                                                // Width and Height taken from its ImageSize.
                                                if (ii.ImageByte != null) {
                                                   XmlElement imgNode;
                                                   imgNode = Converter.AddElementString("GalleryItem", "", imgsNode);

                                                   string image, filename, width, height;
                                                   image = System.Convert.ToBase64String(ii.ImageByte);
                                                   filename = ii.Name;
                                                   width = ii.ImageSize.Width.ToString();
                                                   height = ii.ImageSize.Height.ToString();

                                                   Converter.AddElementString("Name", filename, imgNode);
                                                   Converter.AddElementString("Image", image, imgNode);
                                                   Converter.AddElementString("Width", width, imgNode);
                                                   Converter.AddElementString("Height", height, imgNode);
                                                }
                                             }
                                          }
                                       }
                                       catch (System.Exception ex) {
                                       }
                                    }
                                 }
                              }
                           }
                        }
                     }
                  }
               }
            }

            //| Write to file
            try {
               // The old file is deleted before saving. If the delete or the save throws, result
               // stays false and the exit code is set to 1. The file is still written when no
               // table had binary data, with only Table and Index elements.
               if (File.Exists(pFile)) File.Delete(pFile);
               doc.Save(pFile);
               result = true;
            }
            catch (System.Exception e) {
               Environment.ExitCode = 1;
            }
         }

         return result;
      }

      /// <summary>
      /// Writes one Field element per field of every table under root/Fields. Each holds the
      /// field's basic properties, its deserialized control option collection, its lookup settings,
      /// its auto-increment default patterns and its detail aggregate. Returns true only when the
      /// file was saved.
      /// </summary>
      public bool ExportFieldType(string pFile) {
         bool result = false;

         if ((null != _BookObject) && (_BookObject.Tables.Count > 0)) {
            //| Create the XML document 
            XmlDocument doc = new XmlDocument();
            doc.InsertBefore(doc.CreateXmlDeclaration("1.0", "utf-8", null), doc.DocumentElement);
            XmlElement root, fields;
            root = doc.CreateElement("root");
            doc.AppendChild(root);
            fields = Converter.AddElementString("Fields", "", root);

            foreach (SeasonWorkshop.BookCore.Book.Table tbl in _BookObject.Tables.Values) {
               foreach (SeasonWorkshop.BookCore.Book.Field field in tbl.Fields.Values) {
                  XmlElement fieldNode;
                  fieldNode = Converter.AddElementString("Field", "", fields);
                  // AutoID and TableIndex together let a reader link each field back to its table,
                  // since all fields are flattened into one list.
                  Converter.AddElementString("AutoID", field.UniqueID.ToString(), fieldNode);
                  Converter.AddElementString("TableIndex", tbl.Index.ToString(), fieldNode);
                  Converter.AddElementString("FieldName", field.Name, fieldNode);
                  Converter.AddElementString("FieldType", field.BaseType.ToString(), fieldNode);
                  Converter.AddElementString("FieldSize", field.Size.ToString(), fieldNode);
                  Converter.AddElementString("FieldExpressionType", field.ExpressionType.ToString(), fieldNode);
                  Converter.AddElementString("FieldExpressionString", field.ExpressionString, fieldNode);

                  // Booleans are written as "1" or "0" here and in the other flag elements below.
                  Converter.AddElementString("FieldControlEnabled", field.ControlEnabled ? "1" : "0", fieldNode);
                  Converter.AddElementString("FieldControlClassName", field.ControlClassName, fieldNode);
                  Converter.AddElementString("FieldControlOptions", field.ControlOptions, fieldNode);
                  Converter.AddElementString("FieldControlSettings", field.ControlSettings, fieldNode);

                  #region ControlOptions
                  // The indexer's second argument is the value returned when the key is absent. A
                  // missing "control_options" setting therefore adds no collection element.
                  byte[] controlOptionsBytes = field.BinarySettings["control_options", null];
                  if (null != controlOptionsBytes) {
                     XmlElement controlOptions;
                     // The collection element is created before deserializing, so it stays empty
                     // if deserialization throws and leaves collection null.
                     controlOptions = Converter.AddElementString("FieldControlOptionsCollection", "", fieldNode);
                     using (MemoryStream ms = new MemoryStream(controlOptionsBytes)) {
                        System.Runtime.Serialization.Formatters.Binary.BinaryFormatter fmt = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                        fmt.Binder = new SeasonWorkshop.BookCore.BookTypesBinder();
                        object collection = null;
                        try {
                           collection = fmt.Deserialize(ms);
                        }
                        catch (System.Exception e) {
                        }

                        if (null != collection) {
                           // The collection is keyed by editor class name. Each editor's option
                           // object is written as one Editor element, with one child per public
                           // property found by reflection.
                           Dictionary<string, object> coll = collection as Dictionary<string, object>;
                           foreach (string className in coll.Keys) {
                              string fieldValue = "";

                              XmlElement optionsNode;
                              optionsNode = Converter.AddElementString("Editor", "", controlOptions);
                              Converter.AddElementString("Class", className, optionsNode);

                              foreach (System.Reflection.PropertyInfo p in coll[className].GetType().GetProperties()) {
                                 // Property names are compared case-insensitively. An "Options"
                                 // property is read as a list of StringListOption and written as
                                 // Item elements with Caption, Checked and Value.
                                 if (0 == string.Compare("Options", p.Name, true)) {
                                    XmlElement controlNodeVal;
                                    controlNodeVal = Converter.AddElementString(p.Name, "", optionsNode);

                                    List<SeasonWorkshop.BookWindows.Editor.String.StringListOption> options = p.GetValue(coll[className], null) as List<SeasonWorkshop.BookWindows.Editor.String.StringListOption>;
                                    foreach (SeasonWorkshop.BookWindows.Editor.String.StringListOption option in options) {
                                       XmlElement itemNode;
                                       itemNode = Converter.AddElementString("Item", "", controlNodeVal);
                                       Converter.AddElementString("Caption", option.Caption, itemNode);
                                       Converter.AddElementString("Checked", option.Checked.ToString(), itemNode);
                                       Converter.AddElementString("Value", option.Value, itemNode);
                                    }
                                 }
                                 else if (0 == string.Compare("Sections", p.Name, true)) {
                                    // A "Sections" property is read as a list of progress section
                                    // options and written as Item elements with Theme and Value.
                                    XmlElement controlNodeVal;
                                    controlNodeVal = Converter.AddElementString(p.Name, "", optionsNode);

                                    List<SeasonWorkshop.BookWindows.Editor.Number.ProgressEditor.ProgressSectionOptions> sections = p.GetValue(coll[className], null) as List<SeasonWorkshop.BookWindows.Editor.Number.ProgressEditor.ProgressSectionOptions>;
                                    foreach (SeasonWorkshop.BookWindows.Editor.Number.ProgressEditor.ProgressSectionOptions section in sections) {
                                       XmlElement itemNode;
                                       itemNode = Converter.AddElementString("Item", "", controlNodeVal);
                                       Converter.AddElementString("Theme", section.Theme, itemNode);
                                       Converter.AddElementString("Value", section.Value.ToString(), itemNode);
                                    }
                                 }
                                 else {
                                    // Any other property is written by value. Null gives an empty
                                    // element, an Image is serialized with the same formatter and
                                    // Base64-encoded, and anything else uses ToString.
                                    object value = p.GetValue(coll[className], null);
                                    if (null == value) {
                                       XmlElement controlNodeVal;
                                       controlNodeVal = Converter.AddElementString(p.Name, "", optionsNode);
                                    }
                                    else if (value is System.Drawing.Image) {
                                       using (MemoryStream imageStream = new MemoryStream(1024)) {
                                          // The image is stored in BinaryFormatter form, not as
                                          // image file bytes, so a reader needs the same
                                          // serialization to restore it.
                                          fmt.Serialize(imageStream, value);
                                          fieldValue = System.Convert.ToBase64String(imageStream.ToArray());

                                          XmlElement controlNodeVal;
                                          controlNodeVal = Converter.AddElementString(p.Name, fieldValue, optionsNode);
                                       }
                                    }
                                    else {
                                       fieldValue = value.ToString();

                                       XmlElement controlNodeVal;
                                       controlNodeVal = Converter.AddElementString(p.Name, fieldValue, optionsNode);
                                    }
                                 }
                              }
                           }
                        }
                     }
                  }
                  #endregion

                  #region Lookup
                  // A missing Lookup is replaced with a new one on the in-memory field so that its
                  // default values are written. Nothing is saved back to the database here.
                  if (null == field.Lookup) field.Lookup = new SeasonWorkshop.BookCore.Book.Lookup(field);
                  Converter.AddElementString("FieldLookupEnabled", field.Lookup.Enabled ? "1" : "0", fieldNode);
                  Converter.AddElementString("FieldLookupFilePath", field.Lookup.FilePath, fieldNode);
                  Converter.AddElementString("FieldLookupTableIndex", field.Lookup.TableIndex.ToString(), fieldNode);
                  Converter.AddElementString("FieldLookupKeyField", field.Lookup.LookupKeyField, fieldNode);

                  XmlElement lookupMappings;
                  lookupMappings = Converter.AddElementString("FieldLookupMappings", "", fieldNode);
                  // Each FieldMappings entry becomes a FieldLookupMapping element with its key and
                  // mapped value.
                  foreach (string key in field.Lookup.FieldMappings.Keys) {
                     XmlElement lookupMapping;
                     lookupMapping = Converter.AddElementString("FieldLookupMapping", "", lookupMappings);
                     Converter.AddElementString("Key", key, lookupMapping);
                     Converter.AddElementString("Value", field.Lookup.FieldMappings[key], lookupMapping);
                  }

                  XmlElement lookupReplacements;
                  lookupReplacements = Converter.AddElementString("FieldLookupReplacements", "", fieldNode);
                  // Each ReplacementList entry becomes a FieldLookupReplacement element with its
                  // key, target field name and expression.
                  foreach (string key in field.Lookup.ReplacementList.Keys) {
                     XmlElement lookupReplacement;
                     lookupReplacement = Converter.AddElementString("FieldLookupReplacement", "", lookupReplacements);
                     Converter.AddElementString("Key", key, lookupReplacement);
                     Converter.AddElementString("FieldName", field.Lookup.ReplacementList[key].FieldName, lookupReplacement);
                     Converter.AddElementString("FieldExpression", field.Lookup.ReplacementList[key].Expression, lookupReplacement);
                  }

                  Converter.AddElementString("FieldLookupFilterEnabled", field.Lookup.FilterEnabled ? "1" : "0", fieldNode);
                  Converter.AddElementString("FieldLookupFilterString", field.Lookup.AdvanceFilter, fieldNode);
                  #endregion

                  #region DefaultValueAutoIncrement
                  // DefaultOptions is defaulted in the same way, so its Data can be handed to
                  // Deserialize below.
                  if (null == field.DefaultOptions) field.DefaultOptions = new SeasonWorkshop.BookCore.Book.Default();

                  // A fresh instance is created so Deserialize can be called on it. If Deserialize
                  // throws, increment keeps this fresh instance and its default patterns are
                  // written. If the data holds another default type, the cast gives null and the
                  // three default elements are skipped.
                  SeasonWorkshop.BookCore.Book.DefaultValue.AutoIncrement increment = new SeasonWorkshop.BookCore.Book.DefaultValue.AutoIncrement();
                  try {
                     increment = increment.Deserialize(field.DefaultOptions.Data) as SeasonWorkshop.BookCore.Book.DefaultValue.AutoIncrement;
                  }
                  catch (System.Exception e) {
                  }
                  if (null != increment) {
                     Converter.AddElementString("FieldDefaultPatternEnabled", field.DefaultOptions.Enabled ? "1" : "0", fieldNode);
                     Converter.AddElementString("FieldDefaultPattern", increment.DefaultPattern, fieldNode);
                     Converter.AddElementString("FieldResetPattern", increment.ResetPattern, fieldNode);
                  }
                  #endregion

                  #region DetailAggregate
                  // DetailAggregate is also defaulted when missing, so every Field element carries
                  // the three aggregate elements.
                  if (null == field.DetailAggregate) field.DetailAggregate = new SeasonWorkshop.BookCore.Book.DetailAggregate();
                  Converter.AddElementString("FieldAggregateDetailTableIndex", field.DetailAggregate.DetailTableIndex.ToString(), fieldNode);
                  Converter.AddElementString("FieldAggregateFieldName", field.DetailAggregate.FieldName, fieldNode);
                  Converter.AddElementString("FieldAggregateType", field.DetailAggregate.Aggregate.ToString(), fieldNode);
                  #endregion
               }
            }

            //| Write to file
            try {
               // The save works as in the other exports: delete, then save. On failure result
               // stays false and the exit code is 1.
               if (File.Exists(pFile)) File.Delete(pFile);
               doc.Save(pFile);
               result = true;
            }
            catch (System.Exception e) {
               Environment.ExitCode = 1;
            }
         }

         return result;
      }

      /// <summary>
      /// For each table, writes a MainLayout element holding its stored card, grid and wizard
      /// layout blobs, plus a Layout element for each named custom layout. It then appends the two
      /// drag-item lists for the whole book. Returns true only when the file was saved.
      /// </summary>
      public bool ExportLayoutList(string pFile) {
         bool result = false;

         if ((null != _BookObject) && (_BookObject.Tables.Count > 0)) {
            //| Create the XML document 
            XmlDocument doc = new XmlDocument();
            doc.InsertBefore(doc.CreateXmlDeclaration("1.0", "utf-8", null), doc.DocumentElement);
            XmlElement root, layouts;
            root = doc.CreateElement("root");
            doc.AppendChild(root);
            layouts = Converter.AddElementString("Layouts", "", root);
            
            foreach (SeasonWorkshop.BookCore.Book.Table tbl in _BookObject.Tables.Values) {
               XmlElement mainLayout;
               mainLayout = Converter.AddElementString("MainLayout", "", layouts);
               Converter.AddElementString("TableIndex", tbl.Index.ToString(), mainLayout);

               // Each blob is written as Base64 of its raw bytes, and only if the setting exists.
               // Note that "browse_layout" is written under the name GridLayout.
               if (tbl.BinarySettings["card_layout", null] != null) Converter.AddElementString("CardLayout", System.Convert.ToBase64String(tbl.BinarySettings["card_layout", null]), mainLayout);
               if (tbl.BinarySettings["browse_layout", null] != null) Converter.AddElementString("GridLayout", System.Convert.ToBase64String(tbl.BinarySettings["browse_layout", null]), mainLayout);
               if (tbl.BinarySettings["wizard_layout", null] != null) Converter.AddElementString("WizardLayout", System.Convert.ToBase64String(tbl.BinarySettings["wizard_layout", null]), mainLayout);

               // For table index 3 the pattern is "$_layout_3_%", which selects that table's
               // custom layout settings.
               string pattern = string.Format("$_layout_{0}_%", tbl.Index);
               Dictionary<string, List<SeasonWorkshop.BookCore.VistaDBBook.BookSettings.SettingKeyPair>> settingList = SeasonWorkshop.BookCore.VistaDBBook.BookSettings.LoadCustomPatternSettings(_BookDB, pattern);
               foreach (string key in settingList.Keys) {
                  // The name starts where "%" sits in the pattern. For "$_layout_3_%" that is
                  // position 11, so the key "$_layout_3_Summary" gives "Summary". This depends on
                  // each key sharing the pattern's prefix length.
                  string layoutName = key.Substring(pattern.LastIndexOf("%"));

                  // Slot 0 holds the grid layout and slot 1 the card layout. A later setting with
                  // the same kind overwrites an earlier one.
                  byte[][] tableLayout = new byte[2][];
                  tableLayout[0] = null; tableLayout[1] = null;

                  foreach (SeasonWorkshop.BookCore.VistaDBBook.BookSettings.SettingKeyPair item in settingList[key]) {
                     if (0 == string.Compare(item.StringValue, "grid", true)) tableLayout[0] = item.BinaryValue;
                     if (0 == string.Compare(item.StringValue, "card", true)) tableLayout[1] = item.BinaryValue;
                  }

                  if (tableLayout[0] != null || tableLayout[1] != null) {
                     XmlElement layoutNode;
                     // Named layouts are appended to Layouts beside the MainLayout elements, not
                     // inside them, so each carries its own TableIndex.
                     layoutNode = Converter.AddElementString("Layout", "", layouts);
                     Converter.AddElementString("Name", layoutName, layoutNode);
                     Converter.AddElementString("TableIndex", tbl.Index.ToString(), layoutNode);
                     if (tableLayout[0] != null) Converter.AddElementString("Grid", System.Convert.ToBase64String(tableLayout[0]), layoutNode);
                     if (tableLayout[1] != null) Converter.AddElementString("Card", System.Convert.ToBase64String(tableLayout[1]), layoutNode);
                  }
               }
            }

            //| Drag items
            XmlElement dragItems;
            // DragItems sits directly under root, after Layouts. Each list is written only if its
            // setting exists and deserializes to a DragItem list.
            dragItems = Converter.AddElementString("DragItems", "", root);
            GenerateDragItem(dragItems, "DragItemList");
            GenerateDragItem(dragItems, "DragItemListBottom");

            //| Write to file
            try {
               if (File.Exists(pFile)) File.Delete(pFile);
               doc.Save(pFile);
               result = true;
            }
            catch (System.Exception e) {
               Environment.ExitCode = 1;
            }
         }

         return result;
      }

      /// <summary>
      /// Reads the book-level binary setting pKey and deserializes it as a list of DragItem. Each
      /// item is written as an Item element under a new element named pKey. A missing setting, or a
      /// blob of another type, adds nothing.
      /// </summary>
      private void GenerateDragItem(XmlElement pDragItemsXML, string pKey) {
         System.Runtime.Serialization.Formatters.Binary.BinaryFormatter fmt = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
         fmt.Binder = new SeasonWorkshop.BookCore.BookTypesBinder();

         if (_BookObject.BinarySettings[pKey, null] != null) {
            using (MemoryStream ms = new MemoryStream(_BookObject.BinarySettings[pKey, null])) {
               var ls = fmt.Deserialize(ms) as List<SeasonWorkshop.BookWindows.Layout.DragItem>;
               if (null != ls) {
                  XmlElement root;
                  root = Converter.AddElementString(pKey, "", pDragItemsXML);

                  foreach (SeasonWorkshop.BookWindows.Layout.DragItem item in ls) {
                     XmlElement itemNode;
                     itemNode = Converter.AddElementString("Item", "", root);

                     string lbase64, sbase64;
                     lbase64 = "";
                     sbase64 = "";
                     // The Key keeps the text before the last dot, and DataType keeps the text
                     // after it. For example, "System.String" becomes "String". Values without a
                     // dot are written unchanged.
                     if (item.Key.LastIndexOf(".") >= 0) Converter.AddElementString("Key", item.Key.Substring(0, item.Key.LastIndexOf(".")), itemNode);
                     else Converter.AddElementString("Key", item.Key, itemNode);

                     if (item.DataType.LastIndexOf(".") >= 0) Converter.AddElementString("DataType", item.DataType.Substring(item.DataType.LastIndexOf(".") + 1), itemNode);
                     else Converter.AddElementString("DataType", item.DataType, itemNode);


                     // Only the parameter names caption, hint, action, action-default and
                     // action-shift are matched, case-insensitively; all others are ignored.
                     // Caption and hint are cast to string, and the action values use ToString.
                     foreach (SeasonWorkshop.BookWindows.Layout.DragItem.DragItemParameter p in item.Parameters) {
                        if (0 == string.Compare(p.Name, "caption", true)) {
                           Converter.AddElementString("Caption", (string)p.Value, itemNode);
                        }
                        else if (0 == string.Compare(p.Name, "hint", true)) {
                           Converter.AddElementString("Hint", (string)p.Value, itemNode);
                        }
                        else if (0 == string.Compare(p.Name, "action", true)) {
                           Converter.AddElementString("Action", p.Value.ToString(), itemNode);
                        }
                        else if (0 == string.Compare(p.Name, "action-default", true)) {
                           Converter.AddElementString("ActionDefault", p.Value.ToString(), itemNode);
                        }
                        else if (0 == string.Compare(p.Name, "action-shift", true)) {
                           Converter.AddElementString("ActionShift", p.Value.ToString(), itemNode);
                        }
                     }

                     // The LargeImage and SmallImage elements are always written. They stay empty
                     // when an image is absent or when ConvertFromImage returns null.
                     if (item.LargeImage != null) {
                        byte[] ldata;
                        ldata = ConvertFromImage(item.LargeImage);

                        if (ldata != null) lbase64 = System.Convert.ToBase64String(ldata);
                     }
                     if (item.SmallImage != null) {
                        byte[] sdata;
                        sdata = ConvertFromImage(item.SmallImage);

                        if (sdata != null) sbase64 = System.Convert.ToBase64String(sdata);
                     }
                     Converter.AddElementString("LargeImage", lbase64, itemNode);
                     Converter.AddElementString("SmallImage", sbase64, itemNode);
                  }
               }
            }
         }
      }
      /// <summary>
      /// Serializes the image object with BinaryFormatter and returns the bytes. Any exception
      /// gives null, so callers can fall back to an empty string.
      /// </summary>
      private byte[] ConvertFromImage(System.Drawing.Image pImage) {
         try {
            using (MemoryStream ms = new MemoryStream(1024)) {
               System.Runtime.Serialization.Formatters.Binary.BinaryFormatter fmt = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
               fmt.Serialize(ms, pImage);
               return ms.ToArray();
            }
         }
         catch (Exception ex) {
            return null;
         }
      }
      #endregion

      /// <summary>
      /// Closes the database only if OpenBook got far enough to create it. _BookObject is left
      /// unchanged.
      /// </summary>
      public void Dispose() {
         if (null != _BookDB) {
            _BookDB.Close();
         }
     
      }
   }
}
