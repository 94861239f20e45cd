// Stand-in for the game's item and valuable classes (Item, Value, PrefabRef, ItemAttributes,
// ItemToggle, ItemHealthPack, ItemGun, ItemInfoUI, ValuableObject, PhysGrabObject, PhysGrabber,
// PhysGrabObjectImpactDetector): grabbing, toggling, healing, breaking and value changes as the
// game does them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class Value : ScriptableObject
{
    public int valueMin;
    public int valueMax;
}

/// <summary>A reference to a prefab and the resource path it is networked under.</summary>
public class PrefabRef
{
    public string PrefabName { get; set; }
    public string ResourcePath { get; set; }
    public GameObject Prefab { get; set; }
}

public class Item : ScriptableObject
{
    public string itemName;
    public string itemNameLocalized;
    public string description;
    public SemiFunc.itemType itemType;
    public int maxAmount = 1;
    public int maxAmountInShop = 1;
    public Value value;
    public PrefabRef prefab;
    public bool disabled;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public string instanceName;
}

public class ItemToggle : MonoBehaviour
{
    public bool toggleState;
    public int playerTogglePhotonID;
    public bool disabled;

    public void ToggleItem(bool toggle, int player = -1)
    {
        if (disabled && toggle) return;
        toggleState = toggle;
        if (player != -1) playerTogglePhotonID = player;
    }

    public void ToggleDisable(bool _disable) => disabled = _disable;
}

public class ItemHealthPack : MonoBehaviour
{
    public ItemAttributes itemAttributes;
    public ItemToggle itemToggle;
    public bool used;
    public int healAmount = 25;

    /// <summary>Toggled on and not used: heals whoever toggled it, and is used up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (!itemToggle.toggleState || used) return;
        var player = SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.playerTogglePhotonID);
        if (player == null) return;
        player.playerHealth.HealOther(healAmount, true);
        used = true;
        itemToggle.ToggleDisable(true);
        if (StatsManager.instance != null) StatsManager.instance.ItemRemove(itemAttributes.instanceName);
    }

    void UsedRPC() => used = true;

    /// <summary>The pack refuses the use and switches off.</summary>
    void RejectRPC() => itemToggle.ToggleItem(false);
}

public class ItemGun : MonoBehaviour
{
    public Transform gunMuzzle;
    public bool batteryDrainFullBar;
    public int batteryDrainFullBars = 1;

    /// <summary>The bullet flies to the end point; the stand-in's level has nothing there to hit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootBulletRPC(Vector3 _endPosition)
    {
    }
}

public class ItemInfoUI : MonoBehaviour
{
    public static ItemInfoUI instance;
    public string shownText = "";

    void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemInfoText(ItemAttributes _itemAttributes, string message)
    {
        shownText = message;
    }
}

public class ValuableObject : MonoBehaviour
{
    public float dollarValueOriginal;
    public float dollarValueCurrent;

    public void DollarValueSetRPC(float value, PhotonMessageInfo _info)
    {
        dollarValueCurrent = value;
    }
}

public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject grabbedPhysGrabObject;
    public Rigidbody grabbedObject;
    public Transform physGrabPoint;
    public Transform physGrabPointPuller;
    public Vector3 physGrabPointPosition;
    public Vector3 physGrabPointPullerPosition;

    public void ReleaseObject(int photonViewID = -1, float _disableTimer = 0.1f)
    {
        if (grabbedPhysGrabObject != null) grabbedPhysGrabObject.GrabEnded(this);
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public bool grabbed;
    public PlayerAvatar lastPlayerGrabbing;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabStarted(PhysGrabber player)
    {
        if (!playerGrabbing.Contains(player)) playerGrabbing.Add(player);
        grabbed = true;
        lastPlayerGrabbing = player.playerAvatar;
        player.grabbedPhysGrabObject = this;
        player.grabbedObject = GetComponent<Rigidbody>();
        player.physGrabPointPosition = player.physGrabPointPullerPosition = transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabEnded(PhysGrabber player)
    {
        playerGrabbing.Remove(player);
        grabbed = playerGrabbing.Count > 0;
        if (player.grabbedPhysGrabObject == this)
        {
            player.grabbedPhysGrabObject = null;
            player.grabbedObject = null;
        }
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public PhysGrabObject physGrabObject;

    /// <summary>The valuable loses the value; at $0 or less it is destroyed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BreakRPC(float valueLost, PhotonMessageInfo _info)
    {
        var valuable = GetComponent<ValuableObject>();
        if (valuable == null) return;
        valuable.dollarValueCurrent -= valueLost;
        if (valuable.dollarValueCurrent > 0f) return;
        foreach (var grabber in physGrabObject.playerGrabbing.ToArray()) physGrabObject.GrabEnded(grabber);
        Destroy(gameObject);
    }
}
