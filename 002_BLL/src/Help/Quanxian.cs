namespace BLL
{
    /// <summary>
    /// 权限位 login_quanxian (同组按 查看、添加、修改、删除 排列; 第11、12位为接口)
    /// </summary>
    public enum Quanxian : long
    {
        admin_gys = 1L << 13,
        admin_gys_Add = 1L << 14,
        admin_gys_Update = 1L << 15,
        admin_gys_Delete = 1L << 16
    }

    /// <summary>
    /// 权限位 login_quanxian5 (第7位为出款查询)
    /// </summary>
    public enum Quanxian5 : long
    {
        admin_money_Gysout = 1L << 8,
        admin_money_txpass = 1L << 9
    }

    /// <summary>
    /// 门店通知方式 store_send
    /// </summary>
    public enum SendMode : long
    {
        Out2 = 8,
        OutWeixin = 16,
        Out = 32
    }

    /// <summary>
    /// 会员关注 member_models
    /// </summary>
    public enum Models : long
    {
        VIP = 16
    }
}
