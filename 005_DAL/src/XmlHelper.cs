/*
 * Static helpers that read and edit XML files. Each method resolves its path through
 * Utils.GetMapPath, except updateXml(string, Dictionary), which uses the path as given. Writers
 * load the whole file into an XmlDocument, change nodes chosen by an XPath, and save back to the
 * same path, so each call re-reads the file from disk. Readers return DataTables shaped through a
 * DataView, dictionaries of attributes or child text, or single strings. Every method except
 * readXmlText with IsCollection catches its exceptions, stores the text in Err.ErrString, and
 * returns false, null or an empty string instead.
 */
using System;
using System.Data;
using System.Xml;
using System.Collections.Generic;

namespace CyriFen {
    public class XmlHelper {
        /// <summary>
        /// 添加节点
        /// </summary>
        /// <param name="XmlPath">Xml路径</param>
        /// <param name="RootNodeName">根节点名容，必须为全路径, ex: /LEVEL/FactoryName</param>
        /// <param name="CreateChildNode">添加的子节点名称</param>
        /// <param name="Keys">子节点的键 ( <Key Key01="..." Key02="..." /> )</param>
        /// <param name="KeyValues">子节点的键值</param>
        public static bool AddElement(string XmlPath, string RootNodeName, string CreateChildNode, string[] Keys, string[] KeyValues) {
            // Stays false unless every step, including Save, finishes. A missing root node makes
            // root null, so AppendChild throws, the catch runs and nothing is written.
            bool Success = false;
            try {
                string path = Utils.GetMapPath(XmlPath);
                XmlDocument xdoc = new XmlDocument();
                xdoc.Load(path);
                XmlNode root = xdoc.SelectSingleNode(RootNodeName);
                XmlElement ele = xdoc.CreateElement(CreateChildNode);
                // Keys and KeyValues are paired by index, so KeyValues must be at least as long as
                // Keys. If it is shorter, the IndexOutOfRangeException is caught and the file is
                // left unsaved. A repeated key overwrites its earlier value, so the last one wins.
                for (int i = 0; i < Keys.Length; i++) {
                    ele.SetAttribute(Keys[i], KeyValues[i]);
                }
                root.AppendChild(ele);
                xdoc.Save(path);
                Success = true;
            }
            catch (Exception exp) {
                Err.ErrString = exp.ToString();
            }
            return Success;
        }
        /// <summary>
        /// 修改节点（若无键或无节点则添加）
        /// </summary>
        /// <param name="XmlPath">XML文件路径</param>
        /// <param name="RootNodeName">根节点名</param>
        /// <param name="UpDateKey">需要修改的节点的键名(例 :<Element NodeName="XXX" /> 则 UpDateKey="NodeName")</param>
        /// <param name="UpdateKeyValue">要修改的节点的键值(例 :<Element NodeName="XXX" /> 则 UpdateKeyValue="XXX")</param>
        /// <param name="Keys">要修改的键</param>
        /// <param name="KeyValues">要修改的键值</param>
        public static bool UpdateElement(string XmlPath, string RootNodeName, string UpDateKey, string UpdateKeyValue, string[] Keys, string[] KeyValues) {
            try {
                XmlDocument xdoc = new XmlDocument();
                string path = Utils.GetMapPath(XmlPath);
                xdoc.Load(path);
                // Walks every child of the selected node and updates each match, not just the
                // first. The cast on the next line throws for any comment or text child, which
                // aborts the whole update before Save.
                foreach (XmlNode i in xdoc.SelectSingleNode(RootNodeName).ChildNodes) {
                    XmlElement elem = (XmlElement)i;
                    // GetAttribute returns an empty string when the attribute is absent, so an
                    // UpdateKeyValue of "" matches every child that lacks UpDateKey.
                    if (elem.GetAttribute(UpDateKey) == UpdateKeyValue) {
                        for (int j = 0; j < Keys.Length; j++) {
                            elem.SetAttribute(Keys[j], KeyValues[j]);
                        }
                    }
                }
                // Saves and returns true even when no child matched, in which case the file is
                // rewritten unchanged.
                xdoc.Save(path);
                return true;
            }
            catch (Exception exp) {
                Err.ErrString = exp.ToString();
                return false;
            }
        }

        /// <summary>
        /// Each dictionary key is an XPath evaluated relative to the document element. For example,
        /// {"Site/Name": "A"} replaces the text of the first Site/Name under the root with "A".
        /// </summary>
        public static bool updateXml(string XmlPath, Dictionary<string, string> arr)
        {
            bool status = false;
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(XmlPath);
                XmlElement XmlRoot = xmlDoc.DocumentElement;
                foreach (var item in arr)
                {
                    // The cast throws if the XPath selects a non-element, such as an attribute.
                    // That exception is caught, and the file is not saved.
                    XmlElement node = (XmlElement)XmlRoot.SelectSingleNode(item.Key);
                    // Keys whose XPath finds nothing are skipped silently, and the call still
                    // counts as a success.
                    if (node != null)
                    {
                        // Setting InnerText replaces all existing child nodes of the element with
                        // a single text node.
                        node.InnerText = item.Value;
                    }
                }
                xmlDoc.Save(XmlPath);
                status = true;
            }
            catch (Exception ex)
            {
                Err.ErrString = ex.ToString();           
            }
            return status;

        }
        /// <summary>
        /// 更新xml中的节点或属性
        /// </summary>
        /// <param name="XmlPath">xml 路径</param>
        /// <param name="XPath">xml node 路径</param>
        /// <param name="Key">要更新的值，
        /// 如果要更新节点标签文本则 key = "text"，其值为要修改的文本
        /// 如果要跟新属性的值，则 key 值为必须为属性名称，其值为要修改的文本</param>
        /// <param name="IsNodes">是否是要修改的节点包含了多个子节点</param>
        public static bool updateXml(string XmlPath, string XPath, Dictionary<string, string> Key, bool IsNodes)
        {
            bool status = false;
            try
            {
                string path = Utils.GetMapPath(XmlPath);
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(path);
                XmlNode node = xmlDoc.SelectSingleNode(XPath);

                // When XPath selects nothing, no node is changed, but the file is still saved and
                // true is returned.
                if (node != null)
                {
                    if (IsNodes)
                    {
                        var nodes = node.ChildNodes;
                        // In child mode, each dictionary key is matched against the element names
                        // of the node's direct children.
                        foreach (var old_node in Key)
                        {
                            foreach (XmlNode new_node in nodes)
                            {
                                if (new_node.Name == old_node.Key)
                                {
                                    new_node.InnerText = old_node.Value;
                                    // The break means only the first child with that name is
                                    // updated; later same-named siblings keep their text.
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        foreach (var n in Key)
                        {
                            // The comparison is exact and case-sensitive: only the key "Text"
                            // writes the node's inner text. Any other key, including "text",
                            // becomes an attribute name.
                            if (n.Key == "Text")
                            {
                                node.InnerText = n.Value;
                            }
                            else
                            {
                                ((XmlElement)node).SetAttribute(n.Key, n.Value);
                            }
                        }
                    }

                }
                xmlDoc.Save(path);
                status = true;
            }
            catch (Exception e)
            {
                Err.ErrString = e.ToString();
            }
            return status;
        }
        /// <summary>
        /// 删除Xml节点
        /// </summary>
        /// <param name="XmlPath">XML文件路径</param>
        /// <param name="RootNodeName">根节点名</param>
        /// <param name="Key">键</param>
        /// <param name="KeyValue">键值(将键为Key的节点删除)</param>
        public static bool DeleteNode(string XmlPath, string RootNodeName, string Key, string KeyValue) {
            // Set to true once Save succeeds, whether or not any node was actually removed.
            bool deleted = false;
            try {
                XmlDocument xdoc = new XmlDocument();
                string path = Utils.GetMapPath(XmlPath);
                xdoc.Load(path);
                foreach (XmlNode i in xdoc.SelectSingleNode(RootNodeName).ChildNodes) {
                    XmlElement elem = (XmlElement)i;
                    if (elem.GetAttribute(Key) == KeyValue) {
                        // i and elem are the same node, so this removes the matched child from its
                        // parent.
                        elem.ParentNode.RemoveChild(i);
                        // Stopping after the first removal means only one match is deleted. It
                        // also keeps the loop from continuing over the live ChildNodes list after
                        // it has changed.
                        break;
                    }
                }
                xdoc.Save(path);
                deleted = true;
            }
            catch (Exception exp) {
                Err.ErrString = exp.ToString();
            }
            return deleted;
        }
        /// <summary>
        /// 读取Xml中的所有节点（不支持多层目录）分头部
        /// </summary>
        /// <param name="XmlPath">XML目录路径(/node/items)</param>
        public static DataTable ReadXml(string XmlPath) {
            DataTable Table = null;
            try {
                string path = Utils.GetMapPath(XmlPath);
                DataSet Set = new DataSet();
                // DataSet.ReadXml infers tables from the file. Only Tables[0] is used below. If
                // the file yields no tables, indexing it throws and the method returns null.
                Set.ReadXml(path);
                if (Set != null) {
                    // The descending sort on the first column is applied to DefaultView only. The
                    // returned table keeps its rows in file order, so callers must read through
                    // Table.DefaultView to see them sorted.
                    Set.Tables[0].DefaultView.Sort = Set.Tables[0].Columns[0]?.ToString() + " Desc";
                    Table = Set.Tables[0];
                }
                return Table;
            }
            catch (Exception exp) {
                Err.ErrString = exp.ToString();
                return Table;
            }
        }
        /// <summary>
        /// 读取Xml中的所有节点（不支持多层目录）分头部
        /// </summary>
        /// <param name="XmlPath">XML目录路径(node/items)</param>
        /// <param name="Size">节点个数</param>
        public static DataTable ReadXml(string XmlPath, int Size) {
            DataTable Table = null;
            try {
                string path = Utils.GetMapPath(XmlPath);
                DataSet Set = new DataSet();
                Set.ReadXml(path);
                if (Set == null) {
                    return Table;
                }
                else {
                    // Exchange is a sorted copy built by the view. Its Clone supplies only the
                    // column schema for Back, and the rows are then copied from the view itself.
                    DataTable Exchange = new DataTable();
                    DataView view = Set.Tables[0].DefaultView;
                    view.Sort = Set.Tables[0].Columns[0].ColumnName + " Desc";
                    Exchange = view.ToTable();
                    DataTable Back = new DataTable();
                    Back = Exchange.Clone();
                    // Copies at most Size rows in the view's descending order. With Size 10 and 4
                    // rows, all 4 are copied; with Size 0 or a negative Size, Back has the columns
                    // but no rows.
                    for (int i = 0; i < Math.Min(Size, view.Count); i++) {
                        Back.Rows.Add(view[i].Row.ItemArray);
                    }
                    Table = Back;
                }
                return Table;
            }
            catch (Exception exp) {
                Err.ErrString = exp.ToString();
                return Table;
            }
        }
        /// <summary>
        /// 读取xml
        /// </summary>
        /// <param name="XmlPath">XML目录路径(/node/items)</param>
        /// <param name="SearchConditions">搜索条件</param>
        public static DataTable ReadXml(string XmlPath, string SearchConditions) {
            DataTable Table = null;
            try {
                string path = Utils.GetMapPath(XmlPath);
                DataSet Set = new DataSet();
                Set.ReadXml(path);
                if (Set != null) {
                    DataView view = Set.Tables[0].DefaultView;
                    view.Sort = Set.Tables[0].Columns[0]?.ToString()+" Desc";
                    // RowFilter uses DataColumn expression syntax, for example "Type = 'news'". An
                    // invalid expression throws, and the method returns null.
                    view.RowFilter = SearchConditions;
                    // As with the single-argument overload, the filter and sort live only on
                    // DefaultView; Table.Rows still holds every row read from the file.
                    Table = Set.Tables[0];
                }
                return Table;
            }
            catch (Exception exp) {
                Err.ErrString = exp.ToString();
                return Table;
            }
        }
        /// <summary>
        /// 读取xml
        /// </summary>
        /// <param name="XmlPath">XML目录路径（/node/items）</param>
        /// <param name="Size">节点个数</param>
        /// <param name="SearchConditions">搜索条件</param>
        public static DataTable ReadXml(string XmlPath, int Size, string SearchConditions) {
            DataTable Table = null;
            try {
                string path = Utils.GetMapPath(XmlPath);
                DataSet Set = new DataSet();
                Set.ReadXml(path);
                if (Set == null) {
                    return Table;
                }
                else {
                    DataTable Exchange = new DataTable();
                    DataView view = Set.Tables[0].DefaultView;
                    view.Sort = Set.Tables[0].Columns[0].ColumnName + " Desc";
                    // The filter is applied before ToTable and the row copy, so Size counts
                    // matching rows only. For example, 20 rows with 3 matches and Size 5 gives 3
                    // rows.
                    view.RowFilter = SearchConditions;
                    Exchange = view.ToTable();
                    DataTable Back = new DataTable();
                    Back = Exchange.Clone();
                    for (int i = 0; i < Math.Min(Size, view.Count); i++) {
                        Back.Rows.Add(view[i].Row.ItemArray);
                    }
                    Table = Back;
                }
                return Table;
            }
            catch (Exception exp) {
                Err.ErrString = exp.ToString();
                return Table;
            }
        }
        /// <summary>
        /// 读取xml
        /// </summary>
        /// <param name="XmlPath">XML目录路径（/node/items）</param>
        /// <param name="Sort">按X方式排序</param>
        /// <param name="SearchConditions">搜索条件</param>
        public static DataTable ReadXml(string XmlPath, string Sort, string SearchConditions) {
            DataTable Table = null;
            try {
                string path = Utils.GetMapPath(XmlPath);
                DataSet Set = new DataSet();
                Set.ReadXml(path);
                if (Set != null) {
                    DataView view = Set.Tables[0].DefaultView;
                    // Sort is a DataView sort string such as "Date Desc" or "Name ASC, Id DESC".
                    // An empty string leaves the rows in file order.
                    view.Sort = Sort;
                    view.RowFilter = SearchConditions;
                    Table = Set.Tables[0];
                }
                return Table;
            }
            catch (Exception exp) {
                Err.ErrString = exp.ToString();
                return Table;
            }
        }
        /// <summary>
        /// 读取xml
        /// </summary>
        /// <param name="XmlPath">XML目录路径（/node/items）</param>
        /// <param name="Size">节点个数</param>
        ///  <param name="Sort">按X方式排序</param>
        /// <param name="SearchConditions">搜索条件</param>
        public static DataTable ReadXml(string XmlPath, int Size, string Sort, string SearchConditions) {
            DataTable Table = null;
            try {
                string path = Utils.GetMapPath(XmlPath);
                DataSet Set = new DataSet();
                Set.ReadXml(path);
                if (Set == null) {
                    return Table;
                }
                else {
                    DataTable Exchange = new DataTable();
                    DataView view = Set.Tables[0].DefaultView;
                    // Unlike the overloads above, the caller chooses the sort order here, and both
                    // sort and filter are set before the first Size rows are taken.
                    view.Sort = Sort;
                    view.RowFilter = SearchConditions;
                    Exchange = view.ToTable();
                    DataTable Back = new DataTable();
                    Back = Exchange.Clone();
                    for (int i = 0; i < Math.Min(Size, view.Count); i++) {
                        Back.Rows.Add(view[i].Row.ItemArray);
                    }
                    Table = Back;
                }
                return Table;
            }
            catch (Exception exp) {
                Err.ErrString = exp.ToString();
                return Table;
            }
        }
        /// <summary>
        /// 保存Xml
        /// </summary>
        /// <param name="tab">DataTable表</param>
        /// <param name="XmlPath">XML目录路径</param>
        public static bool SaveXml(DataTable tab, string XmlPath) {
            bool saved = false;
            try {
                string path = Utils.GetMapPath(XmlPath);
                // DataTable.WriteXml overwrites the whole file with this table's rows, so nodes
                // not in the table are lost.
                tab.WriteXml(path);
                saved = true;
            }
            catch (Exception exp) {
                // Only exp.Message is stored here, whereas the other methods store the full
                // exp.ToString().
                Err.ErrString = exp.Message;
            }
            return saved;
        }
        /// <summary>
        /// read xml
        /// </summary>
        public static Dictionary<string, string> readXmlAttr(string XmlPath, string XPath)
        {
            // Stays null when the node is missing or the file cannot be loaded. Callers must check
            // for null before reading keys.
            Dictionary<string, string> arr = null;
            try
            {
                string path = Utils.GetMapPath(XmlPath);
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(path);
                XmlNode node = xmlDoc.SelectSingleNode(XPath);
                if (node == null)
                {
                    return arr;
                }
                else
                {
                    // Attributes is null for non-element nodes, such as text selected by text().
                    // The foreach then throws, and the caught result holds only "Text".
                    XmlAttributeCollection attrs = node.Attributes;
                    arr = new Dictionary<string, string>();
                    // The node's inner text is stored under the fixed key "Text", ahead of the
                    // attributes. If the node also has an attribute named Text, the later Add
                    // throws, and the catch returns the dictionary filled so far.
                    arr.Add("Text", node.InnerText);
                    foreach (XmlAttribute attr in attrs)
                    {
                        arr.Add(attr.Name, attr.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                Err.ErrString = ex.ToString();            
            }
            return arr;
      
        }
        /// <summary>
        /// read xml node attribute
        /// </summary>
        public static List<Dictionary<string, string>> readXmlAttr(string XmlPath, string XPath, bool isCollection)
        {

            List<Dictionary<string, string>> arr = null;
            try
            {
                string path = Utils.GetMapPath(XmlPath);
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(path);
                // SelectNodes returns every match in document order. An XPath that matches nothing
                // yields an empty list rather than null.
                XmlNodeList nodes = xmlDoc.SelectNodes(XPath);

                arr = new List<Dictionary<string, string>>();

                foreach (XmlNode node in nodes)
                {
                    Dictionary<string, string> dic = null;
                    if (node != null)
                    {
                        XmlAttributeCollection attrs = node.Attributes;
                        dic = new Dictionary<string, string>();
                        // Each dictionary stores the node's inner text under the node's own
                        // element name. For example, <Item id="3">abc</Item> gives {"Item": "abc",
                        // "id": "3"}.
                        dic.Add(node.Name, node.InnerText);
                        foreach (XmlAttribute attr in attrs)
                        {
                            dic.Add(attr.Name, attr.Value);
                        }
                        // If an exception occurs partway through, the dictionaries already added
                        // stay in the list and are returned. If Load itself fails, the result is
                        // null.
                        arr.Add(dic);
                    }
                }
                
            }
            catch (Exception e)
            {
                Err.ErrString = e.ToString();            
            }
            return arr;
        }
        /// <summary>
        /// read xml
        /// </summary>
        public static string readXmlAttr(string XmlPath, string XPath, string Attribute)
        {
            string text = "";
            try
            {
                string path = Utils.GetMapPath(XmlPath);
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(path);
                XmlNode node = xmlDoc.SelectSingleNode(XPath);
                if (node != null)
                {
                    // The indexer returns null when the node lacks that attribute. Reading Value
                    // then throws, the catch runs, and "" is returned.
                    text = node.Attributes[Attribute].Value;
                }
                
            }
            catch (Exception ex)
            {
                Err.ErrString = ex.ToString();
            }
            // An empty string is returned both when the node is missing and when the read failed.
            // Callers cannot tell these apart from an attribute whose value is empty.
            return text;

        }
        /// <summary>
        /// read xml
        /// </summary>
        public static string readXmlText(string XmlPath, string XPath)
        {
            string text = "";
            try
            {
                string path = Utils.GetMapPath(XmlPath);
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(path);
                XmlNode node = xmlDoc.SelectSingleNode(XPath);
                if (node != null)
                {
                    // InnerText joins the text of all descendants, so a node with child elements
                    // returns their concatenated text without markup.
                    text = node.InnerText;
                }
                
            }
            catch (Exception ex)
            {
                Err.ErrString = ex.ToString();
            }
            return text;

        }

        /// <summary>
        /// 获取对应节点下的子节点
        /// </summary>
        public static Dictionary<string, string> readXmlText(string XmlPath, string XPath, bool IsCollection)
        {
            // This overload has no try/catch, so load and XPath errors reach the caller directly.
            // It returns null only when the XPath matches nothing.
            Dictionary<string, string> arr = null;
            string path = Utils.GetMapPath(XmlPath);
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(path);
            XmlNode node = xmlDoc.SelectSingleNode(XPath);
            if (node != null)
            {
                XmlNodeList nodes = node.ChildNodes;
                arr = new Dictionary<string, string>();
                foreach (XmlNode _node in nodes)
                {
                    // Assigning through the indexer means a repeated child name keeps only the
                    // last text. Text and comment children also appear, under names such as
                    // "#text".
                    arr[_node.Name] = _node.InnerText;
                }

            }
            return arr;
        }
        /// <summary>
        /// readXmlText
        /// </summary>
        public static string readXmlText(string XmlPath, string XPath, string Key) {
            try {
                string path = Utils.GetMapPath(XmlPath);
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(path);
                XmlNodeList nodes = xmlDoc.SelectNodes(XPath);
                // Returns the inner text of the first selected node that has either an attribute
                // value or a direct child whose text equals Key. Attributes are checked before
                // children.
                foreach (XmlNode node in nodes) {
                    if (node != null) {
                        // Attributes is null for non-element nodes. The resulting exception is
                        // caught, and "" is returned.
                        foreach (XmlAttribute att in node.Attributes) {
                            if (att.Value == Key) {
                                return node.InnerText;
                            }
                        }
                        foreach (XmlNode _node in node.ChildNodes) {
                            if (_node.InnerText == Key) {
                                return node.InnerText;

                            }
                        }

                    }
                }
            }
            catch (Exception ex) {
                Err.ErrString = ex.ToString();
            }
            // Reached when no node matches or an error was caught, so "" covers both the not-found
            // and the failure cases.
            return "";
        }

    }
}
