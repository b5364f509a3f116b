/*
 * Holds one paged response: a status code and message, the page number, page size and total count,
 * the page's rows in list, totals in data and a free-form attr string. Every member is a plain
 * get/set over a private field that has a default.
 */
using System;
using System.Collections.Generic;
namespace CyriFen
{
    public class PageModel
    {
        /// <summary>
        /// Starts at 99 with the failure message, so a model whose code is never set reads as a
        /// failure.
        /// </summary>
        private int _code = 99;
        private string _msg = "操作失败！";
        /// <summary>
        /// page, limit and count stay 0 until a caller fills them.
        /// </summary>
        private int _page = 0;
        private int _limit = 0;
        private int _count = 0;
        /// <summary>
        /// list and data start as empty collections rather than null, so they can be added to or
        /// serialized at once; assigning null through the setters undoes that.
        /// </summary>
        private List<Dictionary<String, Object>> _list = new List<Dictionary<String, Object>>();
        private Dictionary<String, Object> _data = new Dictionary<String, Object>();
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
        /// 当前页
        /// </summary>
        public int page
        {
            get { return _page; }
            set
            {
                _page = value;
            }
        }
        /// <summary>
        /// 每页条数
        /// </summary>
        public int limit
        {
            get { return _limit; }
            set
            {
                _limit = value;
            }
        }
        /// <summary>
        /// 记录总数
        /// </summary>
        public int count
        {
            get { return _count; }
            set
            {
                _count = value;
            }
        }
        /// <summary>
        /// 分页数据集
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
        /// 总和数据集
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
