// Stand-in for the game's player classes (PlayerAvatar, PlayerHealth, PlayerController,
// PlayerVoiceChat, PlayerAvatarVisuals, PlayerCosmetics, Cosmetic, PlayerDeathHead,
// FlashlightController, WorldSpaceUIPlayerName). Members that stand for an effect keep what they
// were given so the host can show it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerVoiceChat voiceChat;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PhysGrabber physGrabber;
    public string playerName = "";
    public string steamID = "";
    public bool isDisabled;
    public bool isCrawling;
    public Quaternion clientRotation = Quaternion.identity;
    public Quaternion clientRotationCurrent = Quaternion.identity;

    /// <summary>Back on their feet with 1 HP where their head lay; the head goes.</summary>
    public void Revive(bool _revivedByTruck)
    {
        if (!isDisabled) return;
        foreach (var head in FindObjectsOfType<PlayerDeathHead>())
        {
            if (head.playerAvatar != this) continue;
            transform.position = head.transform.position;
            Destroy(head.gameObject);
        }
        isDisabled = false;
        playerHealth.health = 1;
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public int maxHealth = 100;
    public PlayerAvatar playerAvatar;

    /// <summary>Saving grace keeps 1 HP; at 0 the player dies and leaves a head where they fell.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace = false, int enemyIndex = -1, bool hurtByPlayer = false)
    {
        if (playerAvatar.isDisabled || damage <= 0) return;
        health = savingGrace ? System.Math.Max(System.Math.Min(health, 1), health - damage) : health - damage;
        if (health > 0) return;
        health = 0;
        playerAvatar.isDisabled = true;
        var head = new GameObject("PlayerDeathHead " + playerAvatar.playerName);
        head.transform.position = playerAvatar.transform.position;
        head.AddComponent<PhotonView>();
        head.AddComponent<PlayerDeathHead>().playerAvatar = playerAvatar;
    }

    public void HealOther(int healAmount, bool effect)
    {
        if (playerAvatar.isDisabled) return;
        health = System.Math.Min(maxHealth, health + healAmount);
    }
}

public class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
}

public class FlashlightController : MonoBehaviour
{
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public Rigidbody rb;
    public float EnergyStart = 40f;
    public float EnergyCurrent = 40f;
    public int JumpExtraCurrent;
    public float speedOverride = 1f, speedOverrideUntil;
    public float animationSpeedOverride = 1f, animationSpeedOverrideUntil;

    public void OverrideSpeed(float _speedMulti, float _time)
    {
        speedOverride = _speedMulti;
        speedOverrideUntil = Time.time + _time;
    }

    public void OverrideAnimationSpeed(float _animSpeedMulti, float _timeIn, float _timeOut, float _time)
    {
        animationSpeedOverride = _animSpeedMulti;
        animationSpeedOverrideUntil = Time.time + _time;
    }

    /// <summary>Stamina comes back at 2 a second.</summary>
    void Update()
    {
        if (EnergyCurrent < EnergyStart) EnergyCurrent = Mathf.Min(EnergyStart, EnergyCurrent + 2f * Time.deltaTime);
    }
}

public class PlayerVoiceChat : MonoBehaviour
{
    public float pitchOverride = 1f, pitchOverrideUntil;

    public void OverridePitch(float _multiplier, float _timeIn, float _timeOut, float _overrideTime, float _oscillateSpeed, float _oscillateAmount)
    {
        pitchOverride = _multiplier;
        pitchOverrideUntil = Time.time + _overrideTime;
    }
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public PlayerCosmetics playerCosmetics;
}

public enum CosmeticType { Hat, Glasses, Nose }

public class Cosmetic : MonoBehaviour
{
    public int cosmeticID;
    public CosmeticType type;
}

public class PlayerCosmetics : MonoBehaviour
{
    public List<int> cosmeticEquippedRaw = new List<int>();
    public Transform head;

    /// <summary>Wears the cosmetics with these ids (unknown ids are skipped) on the head.</summary>
    void SetupCosmeticsLogic(int[] _cosmetics, bool _forced)
    {
        foreach (var worn in head.GetComponentsInChildren<Cosmetic>(true)) Destroy(worn.gameObject);
        cosmeticEquippedRaw = new List<int>(_cosmetics);
        foreach (int id in _cosmetics)
        {
            var prefab = Catalogue.Cosmetics.Find(c => c.cosmeticID == id);
            if (prefab == null) continue;
            var worn = Instantiate(prefab.gameObject);
            worn.transform.SetParent(head, false);
        }
    }
}

public class WorldSpaceUIPlayerName : MonoBehaviour
{
    public TextMeshProUGUI text;
    public PlayerAvatar playerAvatar;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        text.text = playerAvatar.playerName;
    }
}
