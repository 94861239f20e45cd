// Stand-in for the game's enemies (Enemy, EnemyParent, EnemySetup, EnemyGnomeDirector): enemies keep
// their chase target, freeze and investigation point; the gnome director walks its gnomes at its
// target.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}

public class EnemyParent : MonoBehaviour { }

public class Enemy : MonoBehaviour
{
    public PlayerAvatar TargetPlayerAvatar;
    public int TargetPlayerViewID;
    public float freezeTimer;
    public Vector3? investigatePoint;

    public void Freeze(float time) => freezeTimer = time;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetChaseTarget(PlayerAvatar playerAvatar)
    {
        TargetPlayerAvatar = playerAvatar;
        TargetPlayerViewID = playerAvatar.photonView.ViewID;
    }

    void Update()
    {
        if (freezeTimer > 0f) freezeTimer -= Time.deltaTime;
    }
}

public class EnemyGnomeDirector : MonoBehaviour
{
    public enum State { Idle, Investigate, AttackPlayer }
    public static EnemyGnomeDirector instance;
    public State currentState = State.Idle;
    public PlayerAvatar playerTarget;
    public ValuableObject valuableTarget;
    public Vector3 attackPosition, attackVisionPosition;

    void Awake() => instance = this;

    public void SetTarget(PlayerAvatar _player) => playerTarget = _player;

    /// <summary>Attacking: every gnome walks toward the attack position at 1.5 m/s.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (currentState != State.AttackPlayer) return;
        foreach (var gnome in FindObjectsOfType<Enemy>())
        {
            if (!gnome.name.Contains("Gnome")) continue;
            Vector3 to = attackPosition - gnome.transform.position;
            gnome.transform.position += to.normalized * Mathf.Min(to.magnitude, 1.5f * Time.deltaTime);
        }
    }
}
