/*
 * Converts a binary-serialized view, chart, report or schedule object file into a UTF-8 XML
 * document. StartConvert reads the input bytes and hands them to ConvertXML. ConvertXML builds a
 * document with a single root element and picks one of four per-type methods by the type string.
 * Each method deserializes the outer object, then its Data payload, and appends child elements
 * under root through AddElementString. The saved XML bytes replace any existing output file.
 * Failures are reported with Common.ShowError and set the process exit code to 1.
 */
using System;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Xsl;
using System.Runtime.Serialization.Formatters.Binary;

using SeasonWorkshop.BookCore;
using SeasonWorkshop.BookCore.Book.Data;
using SeasonWorkshop.BookCore.Book.View;

using SeasonWorkshop.BookWindows;
using SeasonWorkshop.BookWindows.BookItem.View;
using SeasonWorkshop.BookWindows.BookItem.Chart;
using SeasonWorkshop.BookWindows.BookItem.Report;
using SeasonWorkshop.BookWindows.BookItem.Schedule;
using VistaDB;


namespace Converter21 {
    /// <summary>
    /// 物件檔轉XML的轉換器
    /// </summary>
    public class Converter {
        /// <summary>
        /// Set once by the constructor and only read afterwards; the type string is matched
        /// case-insensitively in ConvertXML.
        /// </summary>
        private string _InputFile = "";
        private string _OutputFile = "";
        private string _ClassType = "";
        #region 基本

        /// <summary>
        /// 轉XML的轉換器
        /// </summary>
        /// <param name="pInputFile">轉換前的檔案</param>
        /// <param name="pOutputFile">轉換後的檔案</param>
        /// <param name="pClassType">轉換檔案的類形：View、Chart、Schedule、Report</param>
        /// 
        public Converter(string pInputFile, string pOutputFile, string pClassType) {
            _InputFile = pInputFile;
            _OutputFile = pOutputFile;
            _ClassType = pClassType;
        }
        /// <summary>
        /// 開始轉換
        /// </summary>
        public void StartConvert() {
            // b stays null when the input is missing or unreadable, so the conversion block below
            // is skipped and the only results are the message box and exit code 1.
            byte[] b = null;

            // 讀取檔案
            if (File.Exists(_InputFile)) {
                try {
                    b = File.ReadAllBytes(_InputFile);
                }
                catch (Exception ex) {
                    Common.ShowError(string.Format("Cannot convert the file [{0}]!\n{1}", _InputFile, ex.Message));
                    Environment.ExitCode = 1;
                }
            }
            else {
                Common.ShowError(string.Format("Cannot find the file [{0}]!", _InputFile));
                Environment.ExitCode = 1;
            }

            // 轉換可辨讀的XML格式
            if (b != null) {
                byte[] xmlByte = null;
                // Any exception from deserialization, XML building or writing lands in the catch
                // below, whose message names the output path rather than the input path.
                try {
                    // 轉換成XML
                    xmlByte = ConvertXML(b, _ClassType);

                    // 輸出檔案
                    if (xmlByte != null) {
                        // The old file is removed and missing parent directories are created, so
                        // writing to a path like out/a/b/file.xml also creates a and b.
                        if (File.Exists(_OutputFile)) //如果檔案已存在則刪除
                            File.Delete(_OutputFile);

                        var fi = new FileInfo(_OutputFile);
                        if (!fi.Directory.Exists)
                            fi.Directory.Create();

                        File.WriteAllBytes(_OutputFile, xmlByte);

                    }
                }
                catch (Exception ex) {
                    Common.ShowError(string.Format("Cannot convert the file [{0}]!\n{1}", _OutputFile, ex.Message));
                    Environment.ExitCode = 1;
                }
            }
        }

        #endregion
        /// <summary>
        /// The document is rebuilt on each call and serialized to bytes. An unrecognised type
        /// matches no branch, so the result is still a valid document holding only an empty root
        /// element, and StartConvert writes that file anyway.
        /// </summary>
        private byte[] ConvertXML(byte[] pByte, string pType) {
            byte[] xmlByte = null;

            XmlDocument xmlDoc = new XmlDocument();
            // DocumentElement is still null here, so InsertBefore places the declaration at the
            // end of the empty document, which makes it the first node, ahead of root.
            xmlDoc.InsertBefore(xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null), xmlDoc.DocumentElement);
            var root = xmlDoc.CreateElement("root");
            xmlDoc.AppendChild(root);

            // The third argument makes the comparison case-insensitive, so "View" and "VIEW" both
            // select the view branch.
            if (string.Compare(pType, "view", true) == 0) {
                ConvertViewObject(pByte, xmlDoc);
            }
            else if (string.Compare(pType, "chart", true) == 0) {
                ConvertChartObject(pByte, xmlDoc);
            }
            else if (string.Compare(pType, "report", true) == 0) {
                ConvertReportObject(pByte, xmlDoc);
            }
            else if (string.Compare(pType, "schedule", true) == 0) {
                ConvertScheduleObject(pByte, xmlDoc);
            }

            // Saving to a stream follows the utf-8 encoding named in the declaration; 1024 is only
            // the stream's starting capacity.
            using (MemoryStream memStream = new MemoryStream(1024)) {
                xmlDoc.Save(memStream);
                xmlByte = memStream.ToArray();
            }

            return xmlByte;
        }
        /// <summary>
        /// Deserialization happens in two stages: the outer View carries a Data byte array that
        /// itself holds a serialized core View. The output is a TableIndex element plus one
        /// FieldList per visible field under FieldLists, in the order the Fields keys enumerate.
        /// The return value is the last element created, or null when nothing was written.
        /// </summary>
        private XmlElement ConvertViewObject(byte[] pByte, XmlDocument pDocument) {
            XmlElement root = null;
            SeasonWorkshop.BookWindows.BookItem.View.View vo = Deserialize(pByte) as SeasonWorkshop.BookWindows.BookItem.View.View;
            if (vo != null && vo.Data != null) {
                SeasonWorkshop.BookCore.Book.View.View view = Deserialize(vo.Data) as SeasonWorkshop.BookCore.Book.View.View;
                if (view.TableView != null) {
                    root = AddElementString("TableIndex", view.TableView.TableIndex.ToString(), pDocument.DocumentElement);

                    XmlElement subRoot = AddElementString("FieldLists", "", pDocument.DocumentElement);

                    foreach (string key in view.TableView.Fields.Keys) {
                        FieldView fv = view.TableView.Fields[key];
                        // Hidden fields are skipped, so three fields with one hidden give two
                        // FieldList children.
                        if (fv.Visible) {
                            root = AddElementString("FieldList", "", subRoot);

                            AddElementString("FieldName", fv.FieldName, root);
                            AddElementString("Caption", fv.Caption, root);
                            // Aggregate and SortOrder are written as their ToString text, under
                            // the element names Aggregate and Sort.
                            AddElementString("Aggregate", fv.Aggregate.ToString(), root);
                            AddElementString("Format", fv.Format, root);
                            AddElementString("Sort", fv.SortOrder.ToString(), root);
                        }
                    }
                }
            }

            return root;
        }
        /// <summary>
        /// The inner payload is decoded by the Chart object's own Deserialize method rather than by
        /// this class's. The chart bytes are stored as Base64 text so binary content fits in an XML
        /// element; for example, 3 bytes become 4 characters.
        /// </summary>
        private XmlElement ConvertChartObject(byte[] pByte, XmlDocument pDocument) {
            XmlElement root = null;

            // 接出 Chart物件
            SeasonWorkshop.BookWindows.BookItem.Chart.Chart c = Deserialize(pByte) as SeasonWorkshop.BookWindows.BookItem.Chart.Chart;

            if (c != null && c.Data != null) {
                ChartData d = c.Deserialize(c.Data) as ChartData;
                // Both elements are written only when the inner data and its chart bytes exist;
                // otherwise root is left empty.
                if (d != null && d.Chart != null) {
                    root = AddElementString("TableIndex", d.TableIndex.ToString(), pDocument.DocumentElement);
                    root = AddElementString("ChartData", Convert.ToBase64String(d.Chart), pDocument.DocumentElement);
                }
            }

            return root;
        }
        /// <summary>
        /// Same pattern as the chart case: the Report object's own Deserialize decodes Data, and
        /// the report bytes are written as Base64 beside TableIndex.
        /// </summary>
        private XmlElement ConvertReportObject(byte[] pByte, XmlDocument pDocument) {
            XmlElement root = null;
            Report r = Deserialize(pByte) as Report;
            if (r != null && r.Data != null) {
                ReportData rd = r.Deserialize(r.Data) as ReportData;
                if (rd != null && rd.Report != null) {
                    root = AddElementString("TableIndex", rd.TableIndex.ToString(), pDocument.DocumentElement);
                    root = AddElementString("ReportData", Convert.ToBase64String(rd.Report), pDocument.DocumentElement);
                }
            }

            return root;
        }
        /// <summary>
        /// Scalar settings go directly under root. Booleans are written as "1" or "0", and each
        /// custom label and status becomes a child of the Labels or Statuses container.
        /// </summary>
        private XmlElement ConvertScheduleObject(byte[] pByte, XmlDocument pDocument) {
            XmlElement root = null;

            Schedule s = Deserialize(pByte) as Schedule;
            if (s != null && s.Data != null) {
                ScheduleData sd = Deserialize(s.Data) as ScheduleData;

                if (sd != null) {
                    root = AddElementString("GUID", sd.GUID.ToString(), pDocument.DocumentElement);
                    root = AddElementString("TableIndex", sd.TableIndex.ToString(), pDocument.DocumentElement);
                    root = AddElementString("CaptionField", sd.CaptionFieldName, pDocument.DocumentElement);
                    root = AddElementString("ImageField", sd.ImageFieldName, pDocument.DocumentElement);
                    root = AddElementString("ColorField", sd.ColorFieldName, pDocument.DocumentElement);
                    root = AddElementString("UseLabel", sd.UseCustomLabel ? "1" : "0", pDocument.DocumentElement);
                    root = AddElementString("UseStatus", sd.UseCustomStatus ? "1" : "0", pDocument.DocumentElement);

                    // The containers are created whenever sd exists, so empty label or status
                    // lists still produce empty Labels and Statuses elements.
                    XmlElement subRoot = AddElementString("Labels", "", pDocument.DocumentElement);
                    foreach (var item in sd.CustomLabel) {
                        root = AddElementString("Label", "", subRoot);
                        AddElementString("Caption", item.Caption, root);
                        AddElementString("Code", item.Code, root);
                        AddElementString("MenuCaption", item.MenuCaption, root);
                        // ToArgb packs alpha, red, green and blue into a signed Int32, so opaque
                        // colors come out negative; for example, opaque red is written as -65536.
                        AddElementString("Color", item.Color.ToArgb().ToString(), root);
                        AddElementString("UseHatchStyle", item.UseHatchStyle ? "1" : "0", root);
                        AddElementString("HatchStyle", item.HatchStyle.ToString(), root);
                    }

                    subRoot = AddElementString("Statuses", "", pDocument.DocumentElement);
                    foreach (var item in sd.CustomStatus) {
                        root = AddElementString("Status", "", subRoot);
                        AddElementString("Caption", item.Caption, root);
                        AddElementString("Code", item.Code, root);
                        AddElementString("MenuCaption", item.MenuCaption, root);
                        AddElementString("Color", item.Color.ToArgb().ToString(), root);
                        AddElementString("UseHatchStyle", item.UseHatchStyle ? "1" : "0", root);
                        AddElementString("HatchStyle", item.HatchStyle.ToString(), root);
                    }
                }
            }

            return root;
        }

        #region AddXMLElement

        public static XmlCDataSection AddCDataString(string pName, string pValue, XmlElement pParent) {
            XmlCDataSection r = null;
            r = pParent.OwnerDocument.CreateCDataSection(pName);
            if (!string.IsNullOrEmpty(pValue))
                r.InnerText = pValue;

            pParent.AppendChild(r);

            return r;
        }

        /// <summary>
        /// 新增子元件
        /// </summary>
        /// <param name="pName">元素名稱</param>
        /// <param name="pValue">值</param>
        /// <param name="pParent">父元素</param>
        /// <returns>新元素</returns>
        public static XmlElement AddElementString(string pName, string pValue, XmlElement pParent) {
            // A null or empty value leaves the element with no text. The element is returned so
            // callers can nest children under it, as the field, label and status loops do.
            XmlElement r = null;
            r = pParent.OwnerDocument.CreateElement(pName);
            if (!string.IsNullOrEmpty(pValue))
                r.InnerText = pValue;

            pParent.AppendChild(r);

            return r;
        }
        #endregion
        /// <summary>
        /// A null input returns null, which the callers' as-casts and null checks treat as nothing
        /// to export. Each call uses a fresh BinaryFormatter whose Binder is a BookTypesBinder, so
        /// type names in the stream are resolved through that binder.
        /// </summary>
        private object Deserialize(byte[] pData) {
            if (pData == null)
                return null;

            using (MemoryStream ms = new MemoryStream()) {
                ms.Write(pData, 0, pData.Length);
                // Rewinding is required because Write leaves the position at the end of the data,
                // and Deserialize reads from the current position.
                ms.Position = 0;

                BinaryFormatter bf = new BinaryFormatter();
                bf.Binder = new BookTypesBinder();
                return bf.Deserialize(ms);
            }
        }
    }

    /// <summary>
    /// Message-box helpers that share one caption; ShowQuestion returns the user's OK or Cancel
    /// choice.
    /// </summary>
    public static class Common {
        public static void ShowError(string pMessage) {
            MessageBox.Show(pMessage, "es-Builder", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        public static void ShowInfo(string pMessage) {
            MessageBox.Show(pMessage, "es-Builder", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static DialogResult ShowQuestion(string pMessage) {
            return MessageBox.Show(pMessage, "es-Builder", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
        }
    }
}
