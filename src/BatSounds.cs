/*
 * Shared static slots for four bat audio clips, null until assigned.
 */
using UnityEngine;

namespace HazardPay;

internal static class BatSounds
{
    internal static AudioClip WindUp;
    internal static AudioClip WhooshFull;
    internal static AudioClip WhooshQuick;
    internal static AudioClip Ting;
}
