using System.Data.SqlClient;
using System.Net.Security;

namespace SqlDao
{
    /// <summary>
    /// 基础操作
    /// </summary>
    public class BaseDao
    {


    }
}
