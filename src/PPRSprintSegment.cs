/*
 * Enum of three sprint segment values: None, Guard and Plain.
 */
using HarmonyLib;
using UnityEngine;

namespace PPR
{
    internal enum PPRSprintSegment { None, Guard, Plain }
}
