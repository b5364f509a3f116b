using System.Collections.Generic;
using KdsServer;

namespace DAL
{
    /// <summary>
    /// 已连接的 KDS 屏 (KdsHub.db): UserConnected 加入, 断开时移除
    /// </summary>
    public class UserContext
    {
        public List<User> Users { get; set; } = new List<User>();
    }
}
