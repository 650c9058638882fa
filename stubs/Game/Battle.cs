// Stand-in for the battle game's battle: one unit equipped with a weapon from the database attacks once; its stats and shots are reported.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

public static class Battle
{
    public static string Fight(string weaponName)
    {
        GameObject weapon = null;
        foreach (GameObject candidate in ContentDatabase.Instance().GetAllWeapons())
        {
            WeaponItem item = candidate.GetComponent<WeaponItem>();
            if (string.Equals(candidate.name, weaponName, StringComparison.OrdinalIgnoreCase) || (item != null && string.Equals(item.Entity.Name, weaponName, StringComparison.OrdinalIgnoreCase))) weapon = candidate;
        }
        if (weapon == null) return "battle: no weapon " + weaponName + "\n";

        GameObject unit = new GameObject("BattleUnit", typeof(WeaponHandler));
        GameObject equipped = UnityEngine.Object.Instantiate(weapon, unit.transform, false);
        for (int i = 0; i < 5; i++) Engine.Frame();
        RangeWeapon range = equipped.GetComponent<RangeWeapon>();
        if (range != null) range.Attack();
        Engine.Frame();

        StringBuilder sb = new StringBuilder("battle: ").Append(weaponName);
        CollisionWeapon collision = equipped.GetComponent<CollisionWeapon>();
        MeleeWeapon melee = equipped.GetComponent<MeleeWeapon>();
        sb.Append(" damage=").Append(collision != null ? F(collision.damage) : "-");
        sb.Append(" cooldown=").Append(F(equipped.GetComponent<Weapon>().internalCooldown));
        sb.Append(" force=").Append(melee != null ? F(melee.curveForce) : "-").Append('\n');

        List<GameObject> shots = new List<GameObject>();
        foreach (GameObject root in UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects())
            if (root.GetComponent<MoveTransform>() != null) shots.Add(root);
        foreach (GameObject shot in shots) Describe(shot, sb);

        UnityEngine.Object.Destroy(unit);
        foreach (GameObject shot in shots) UnityEngine.Object.Destroy(shot);
        Engine.Frame();
        return sb.ToString();
    }

    private static void Describe(GameObject shot, StringBuilder sb)
    {
        CollisionWeapon collision = shot.GetComponent<CollisionWeapon>();
        MoveTransform move = shot.GetComponent<MoveTransform>();
        ProjectileHit hit = shot.GetComponent<ProjectileHit>();
        Renderer[] renderers = shot.GetComponentsInChildren<Renderer>(true);
        int on = 0;
        foreach (Renderer r in renderers) if (r.enabled) on++;
        Material[] materials = renderers.Length > 0 ? renderers[0].sharedMaterials : new Material[0];
        Color color = materials.Length > 0 && materials[0] != null ? materials[0].GetColor("_Color") : Color.white;
        List<string> fx = new List<string>();
        foreach (Transform t in shot.GetComponentsInChildren<Transform>(true))
            if (t != shot.transform && t.name.StartsWith("__WeaponEditor", StringComparison.Ordinal)) fx.Add(t.name);

        sb.Append("shot: ").Append(shot.name)
          .Append(" damage=").Append(collision != null ? F(collision.damage) : "-")
          .Append(" gravity=").Append(F(move.gravity))
          .Append(" drag=").Append(F(move.drag))
          .Append(" speed=").Append(F(move.selfImpulse.magnitude))
          .Append(" range=").Append(hit != null ? F(hit.maxDistance) : "-")
          .Append(" scale=").Append(F(shot.transform.localScale.x))
          .Append(" color=").Append(Hex(color.r)).Append(Hex(color.g)).Append(Hex(color.b))
          .Append(" renderers=").Append(on).Append('/').Append(renderers.Length)
          .Append(" fx=").Append(fx.Count > 0 ? string.Join(",", fx) : "-").Append('\n');
    }

    private static string F(float value) { return value.ToString("0.###", CultureInfo.InvariantCulture); }
    private static string Hex(float channel) { return Mathf.Clamp(Mathf.RoundToInt(channel * 255f), 0, 255).ToString("X2"); }
}
