using MySql.Data.MySqlClient;
using System.Web;
using MiviRen;

namespace MiviRen
{
    partial class ManagementService : IPlayerRechargeProtocolImpl
    {
        /// <summary>
        /// 权限
        /// </summary>
        UserType[] rechargeRoles = new UserType[] { UserType.联运操作, UserType.发行人员};
    }
}
