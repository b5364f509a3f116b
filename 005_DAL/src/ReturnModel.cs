/*
 * Defines two plain containers with no logic. WhereModel carries up to three condition strings
 * together with one shared parameter list. ReturnModel carries a general result: a status code and
 * message, two dictionaries, three row lists, a string list and a free-form attr string. Both keep
 * private fields with defaults behind get/set properties.
 */
using System;
using System.Collections.Generic;
using System.Data;
namespace CyriFen
{
    /// <summary>
    /// The three condition strings share the single para list, so every parameter any of them uses
    /// sits in that one list.
    /// </summary>
    public class WhereModel
    {
        /// <summary>
        /// All three condition strings default to empty strings rather than null.
        /// </summary>
        private string _where = "";
        private string _where2 = "";
        private string _where3 = "";
        /// <summary>
        /// Starts as an empty list, so parameters can be added without creating it first.
        /// </summary>
        private List<IDbDataParameter> _para = new List<IDbDataParameter>();
        public string where { get => _where; set => _where = value; }
        public string where2 { get => _where2; set => _where2 = value; }
        public string where3 { get => _where3; set => _where3 = value; }
        public List<IDbDataParameter> para { get => _para; set => _para = value; }
    }
    public class ReturnModel
    {
        /// <summary>
        /// Starts at 99 with the failure message, so a result whose code is never set reads as a
        /// failure.
        /// </summary>
        private int _code = 99;
        private string _msg = "操作失败！";
        /// <summary>
        /// Every collection member starts empty rather than null, so callers can add to or
        /// serialize it at once; the setters accept any value, including null, and replace the
        /// default.
        /// </summary>
        private Dictionary<String, Object> _data = new Dictionary<String, Object>();
        private Dictionary<String, Object> _data2 = new Dictionary<String, Object>();
        private List<Dictionary<String, Object>> _list = new List<Dictionary<String, Object>>();
        private List<Dictionary<String, Object>> _list2 = new List<Dictionary<String, Object>>();
        private List<Dictionary<String, Object>> _list3 = new List<Dictionary<String, Object>>();
        private List<string> _liststr = new List<string>();
        /// <summary>
        /// attr starts as an empty string and has no fixed meaning here.
        /// </summary>
        private string _attr = "";
        /// <summary>
        /// code值 1为成功，-1为权限不足，其他则为失败
        /// </summary>
        public int code
        {
            get { return _code; }
            set
            {
                _code = value;
            }
        }
        /// <summary>
        /// 返回提示语句
        /// </summary>
        public string msg
        {
            get { return _msg; }
            set
            {
                _msg = value;
            }
        }
        /// <summary>
        ///返回数据集
        /// </summary>
        public Dictionary<String, Object> data
        {
            get { return _data; }
            set
            {
                _data = value;
            }
        }
        /// <summary>
        ///返回数据集
        /// </summary>
        public Dictionary<String, Object> data2
        {
            get { return _data2; }
            set
            {
                _data2 = value;
            }
        }
        /// <summary>
        ///返回数据集列表
        /// </summary>
        public List<Dictionary<String, Object>> list
        {
            get { return _list; }
            set
            {
                _list = value;
            }
        }
        /// <summary>
        ///返回数据集列表
        /// </summary>
        public List<Dictionary<String, Object>> list2
        {
            get { return _list2; }
            set
            {
                _list2 = value;
            }
        }
        /// <summary>
        ///返回数据集列表
        /// </summary>
        public List<Dictionary<String, Object>> list3
        {
            get { return _list3; }
            set
            {
                _list3 = value;
            }
        }
        /// <summary>
        ///字符串返回
        /// </summary>
        public List<string> liststr
        {
            get { return _liststr; }
            set
            {
                _liststr = value;
            }
        }
        /// <summary>
        /// 扩展属性
        /// </summary>
        public string attr
        {
            get { return _attr; }
            set
            {
                _attr = value;
            }
        }
    }
}
