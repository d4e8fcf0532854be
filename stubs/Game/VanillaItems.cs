// Stand-in for the game's vanilla items the plug-in borrows from: Shovel, ShotgunItem, GunAmmo, FlashlightItem,
// WalkieTalkie. Plain data, their sounds, and the shotgun's safety, shells, save data and reload from shells in hand.
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

public class Shovel : GrabbableObject
{
    public int shovelHitForce = 1;
    public AudioSource shovelAudio;
    public AudioClip reelUp;
    public AudioClip swing;
    public AudioClip[] hitSFX = new AudioClip[0];
}

public class ShotgunItem : GrabbableObject
{
    public int gunCompatibleAmmoID = 1410;
    public int shellsLoaded = 2;
    public bool safetyOn = true;
    public bool isReloading;
    public AudioSource gunAudio;
    public AudioSource gunShootAudio;
    public AudioClip[] gunShootSFX = new AudioClip[0];
    public AudioClip gunReloadSFX;
    public AudioClip gunReloadFinishSFX;
    public AudioClip noAmmoSFX;
    public AudioClip gunSafetySFX;
    public AudioClip switchSafetyOnSFX;
    public AudioClip switchSafetyOffSFX;

    // For a reader: every shot this gun fired.
    public int ShotsFired;

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (!buttonDown || isReloading) return;
        if (safetyOn || shellsLoaded <= 0)
        {
            Play(noAmmoSFX);
            return;
        }
        // A shot only spends a shell and adds to the count. Unlike the game's shotgun, it hits no
        // player or enemy.
        shellsLoaded--;
        ShotsFired++;
        if (gunShootSFX.Length > 0) Play(gunShootSFX[Random.Range(0, gunShootSFX.Length)]);
    }

    // Left (Q) switches the safety, right (E) loads a shell carried in the player's slots.
    public override void ItemInteractLeftRight(bool right)
    {
        if (!right)
        {
            safetyOn = !safetyOn;
            Play(safetyOn ? switchSafetyOnSFX : switchSafetyOffSFX);
            SetControlTipsForItem();
            return;
        }
        if (isReloading || shellsLoaded >= 2 || playerHeldBy == null) return;
        for (int i = 0; i < playerHeldBy.ItemSlots.Length; i++)
        {
            if (playerHeldBy.ItemSlots[i] is GunAmmo ammo && ammo.ammoType == gunCompatibleAmmoID)
            {
                // The shell loads at once, with both sounds played together. In the game,
                // reloading is a timed animation, and isReloading stays set while it runs.
                Play(gunReloadSFX);
                playerHeldBy.DestroyItemInSlotAndSync(i);
                shellsLoaded++;
                Play(gunReloadFinishSFX);
                return;
            }
        }
    }

    public override void SetControlTipsForItem()
    {
        if (HUDManager.Instance == null) return;
        HUDManager.Instance.ChangeControlTipMultiple(new[]
        {
            "Shoot : [LMB]",
            "Reload : [E]",
            safetyOn ? "Turn safety off: [Q]" : "Turn safety on: [Q]",
        }, true, itemProperties);
    }

    public override int GetItemDataToSave()
    {
        base.GetItemDataToSave();
        return shellsLoaded;
    }

    public override void LoadItemSaveData(int saveData)
    {
        base.LoadItemSaveData(saveData);
        shellsLoaded = saveData;
    }

    private void Play(AudioClip clip)
    {
        AudioSource source = gunAudio != null ? gunAudio : GetComponent<AudioSource>();
        if (clip != null && source != null) source.PlayOneShot(clip);
    }
}

public class GunAmmo : GrabbableObject
{
    public int ammoType;
}

public class FlashlightItem : GrabbableObject
{
    public int flashlightTypeID;
}

public class WalkieTalkie : GrabbableObject
{
    // For a reader: every one-shot carried over the walkie-talkies (source, clip, volume).
    public static readonly List<(AudioSource Source, AudioClip Clip, float Volume)> Transmitted =
        new List<(AudioSource Source, AudioClip Clip, float Volume)>();

    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        if (audioSource == null || clip == null) return;
        Transmitted.Add((audioSource, clip, vol));
    }
}
