/*
 * Declares the management service as a ServiceBase that implements every protocol interface listed
 * below, with its members spread across the partial class files. The constructor only forwards the
 * protocol flags to the base, defaulting to none.
 */
using System.Collections.Generic;
using System.Web;
using MiviRen;
using MySql.Data.MySqlClient;

namespace MiviRen
{
    partial class ManagementService : ServiceBase,
        ICDKeyProtocolImpl,
        ICmdLine,
        IPlayerActivityProtocolImpl,
        IAnnounceProtocolImpl,
        IAuthProtocolImpl,
        IPlayerFakeRechargeProtocolImpl,
        IPlayerMailProtocolImpl,
        IPlayerNoticeProtocolImpl,
        IPlatformProtocolImpl,
        IPlayerBanProtocolImpl,
        IPlayerOperationProtocolImpl,
        IPlayerQueryProtocolImpl,
        IPlayerRechargeProtocolImpl,
        IPlayerRetentionProtocolImpl,
        IRunSQLProtocolImpl,
        IServerProtocolImpl,
        IStatisticsProtocolImpl,
        ISuggestProtocolImpl,
        IUserProtocolImpl
    {
        public ManagementService(ProtocolFlag flags = 0)
            : base(flags)
        {
        }
    }
}
