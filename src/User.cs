/*
 * Describe a user's session and a stored account, each typed by UserType, whose values are
 * declared out of numeric order: 0 to 5, plus 10.
 */
using System;

namespace MiviRen
{
    class UserInfo
    {
        public string account;
        public string name;
        public UserType type;
        public string session;
        public DateTime lastActive;
    }

    enum UserType : int
    {
        发行人员 = 10,
        账户管理员 = 4,
        联运操作 = 3,
        运维操作 = 2,
        GM客服 = 1,
        只读用户 = 0,
        Operator = 5
    }

    class UserData
    {
        public string account;
        public string name;
        public string password;
        public UserType type;
        /// <summary>
        /// Nullable, so it may hold no time at all.
        /// </summary>
        public DateTime? lastLogin;
    }
}
