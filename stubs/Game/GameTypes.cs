// Stand-in for the battle game's own types that the plug-in finds by name: the content database, weapons, projectiles, effects and skills.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct DatabaseID : IEquatable<DatabaseID>
{
    public int modId;
    public int id;
    public DatabaseID(int modId, int id) { this.modId = modId; this.id = id; }
    public bool Equals(DatabaseID other) { return modId == other.modId && id == other.id; }
    public override bool Equals(object obj) { return obj is DatabaseID && Equals((DatabaseID)obj); }
    public override int GetHashCode() { return modId * 397 ^ id; }
    public override string ToString() { return "DatabaseID(" + modId + ", " + id + ")"; }
}

public class LandfallContentDatabase
{
    public Dictionary<DatabaseID, GameObject> m_weapons = new Dictionary<DatabaseID, GameObject>();
    public IEnumerable<GameObject> GetWeapons() { return new List<GameObject>(m_weapons.Values); }
}

public class ContentDatabase
{
    private static ContentDatabase instance;
    public static ContentDatabase Instance() { return instance; }
    public static void SetInstance(ContentDatabase database) { instance = database; }
    public LandfallContentDatabase LandfallContentDatabase { get; } = new LandfallContentDatabase();
    public IEnumerable<GameObject> GetAllWeapons() { return LandfallContentDatabase.GetWeapons(); }
}

[Serializable]
public class Entity
{
    public string Name = string.Empty;
}

public class WeaponItem : MonoBehaviour { public Entity Entity = new Entity(); }
public class CharacterItem : MonoBehaviour { public Entity Entity = new Entity(); }
public class PropItem : MonoBehaviour { public Entity Entity = new Entity(); }

/// <summary>Sits on a unit's root; the weapon under it fights for that unit.</summary>
public class WeaponHandler : MonoBehaviour { }

public class Weapon : MonoBehaviour
{
    public float internalCooldown = 1f;
}

public class MeleeWeapon : Weapon
{
    public float damage;
    public float curveForce;
}

public class CollisionWeapon : MonoBehaviour
{
    public float damage;
}

public class RangeWeapon : Weapon
{
    public GameObject ObjectToSpawn;
    public Transform shootPosition;

    /// <summary>Fires once: spawns the projectile at the shoot position and hands it this weapon's state.</summary>
    public GameObject Attack()
    {
        Transform from = shootPosition != null ? shootPosition : transform;
        GameObject shot = Instantiate(ObjectToSpawn, from.position, from.rotation);
        SetProjectileStats(shot, true);
        return shot;
    }

    /// <summary>Copies this weapon's state onto a new shot: its owner, and its launch along the weapon's aim.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetProjectileStats(GameObject projectile, bool isMainShot)
    {
        ProjectileHit hit = projectile.GetComponent<ProjectileHit>();
        if (hit != null) hit.ownWeapon = gameObject;
        MoveTransform move = projectile.GetComponent<MoveTransform>();
        if (move != null) move.selfImpulse = transform.rotation * Vector3.forward * move.selfImpulse.magnitude;
    }
}

/// <summary>Spins the weapon's winch faster as the fire-rate curve rises.</summary>
public class RangeWeaponWindUp : MonoBehaviour
{
    public AnimationCurve fireRateCurve;
    public Transform rotationTransform;
    private float windTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        rotationTransform.localRotation = Quaternion.identity;
        windTime = fireRateCurve.keys[0].time;
        Debug.Log(name + " wind-up started.");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        windTime += Time.deltaTime;
        rotationTransform.localRotation = Quaternion.Euler(0f, 0f, fireRateCurve.Evaluate(windTime) * 360f) * rotationTransform.localRotation;
    }
}

public class MoveTransform : MonoBehaviour
{
    public float gravity;
    public float drag;
    public Vector3 selfImpulse;
    private Vector3 velocity;

    private void Start() { velocity = selfImpulse; }

    private void Update()
    {
        velocity += Vector3.down * gravity * Time.deltaTime;
        velocity *= Mathf.Max(0f, 1f - drag * Time.deltaTime);
        transform.position += velocity * Time.deltaTime;
    }
}

public class ProjectileHit : MonoBehaviour
{
    public float maxDistance = 100f;
    public GameObject hitEffect;
    public GameObject ownWeapon;
}

public class Explosion : MonoBehaviour
{
    public float radius = 3f;
    public float damage = 100f;
}

public class SpecialAbility : MonoBehaviour
{
    public float cooldown = 5f;
}

public class UnitEffectBase : MonoBehaviour { }

