/*
 * Numbers the activity kinds as int codes in two runs, one from 1 and one from 100, with lvAc2 set
 * apart at 137.
 */
namespace MiviRen
{
    public enum ActivityType : int
    {
        SevenLogin = 1,
        /// <summary>
        /// Implicit values count up from SevenLogin, so ZhuanPan is 2 and ChristmasEve is 12;
        /// inserting a member renumbers every later implicit one.
        /// </summary>
        ZhuanPan,
        ActivityBattle,
        SumRecharge,
        DiamondSpend,
        FlashElf,
        PremiumPacks,
        SuperElf,
        RechargeElf,
        AppointmentGift,
        Timing,
        ChristmasEve,
        /// <summary>
        /// Restarts numbering, so FirstRecharge is 101 and LuckZhuanPan is 131.
        /// </summary>
        OneYuanRecharge = 100,
        FirstRecharge,
        MonthCard,
        SuperCard,
        DailyVipGift,
        GrowthPlan,
        ShenShouJiangLin,
        DailyDiamondSpend,
        DailyRecharged,
        PlayerLvReach,
        DailyRechargeGift,
        MammonRabbit,
        Collent,
        TDecennium,
        FesLogin,
        GoldenEggs,
        DrawDiamond,
        FirstGroupon,
		OpenCompetition,
		MidCollent,
		MidCakeMoon,
        MidRet,
        RechargeDouble,
        Consumption,
        PrimeCharge,
        TestFree,
        Hallowmas,
        EveryRecharge,
        BigCompete,
        VipBack,
        NewYearEntrance,    // 新年登录入口
        LuckZhuanPan,
        /// <summary>
        /// Fixed at 137, which leaves 132 to 136 unassigned.
        /// </summary>
        lvAc2 = 137,    // 等级活动二期
    }
}
