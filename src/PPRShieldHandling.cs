using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PPR
{
    internal enum PPRShieldClass
    {
        Buckler,  // 소형 방패
        Normal,   // 중간형 방패
        Tower,    // 대형 방패 (타워)
        Weapon,   // 무기
    }

    internal enum PPRShieldRoleComponent { Back, AutoEquip }

    /// <summary>
    /// None and Both extend the two components, so one value can express neither, either or both.
    /// </summary>
    internal enum PPRShieldRoleKind { None, Back, AutoEquip, Both }
}
