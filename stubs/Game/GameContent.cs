// Stand-in for the battle game's content and scenes: a few weapons, projectiles, effects and skills as assets, and the MainMenu and Battle scenes.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class GameContent
{
    /// <summary>Builds the game's assets and fills its weapon database.</summary>
    public static void Create()
    {
        ContentDatabase database = new ContentDatabase();
        ContentDatabase.SetInstance(database);
        using (Engine.AssetScope())
        {
            Material steel = NewMaterial("Steel", new Color(0.7f, 0.72f, 0.75f));
            Material gold = NewMaterial("Gold", new Color(0.9f, 0.75f, 0.2f));
            Material wood = NewMaterial("Wood", new Color(0.45f, 0.3f, 0.15f));
            Material iron = NewMaterial("Iron", new Color(0.3f, 0.3f, 0.32f));
            Material glow = new Material(Shader.Find("Particles/Standard Unlit")) { name = "Glow" };

            GameObject sparks = Effect("HitSparks", glow, true, false);
            Effect("SmokeTrail", glow, false, true);
            Effect("MagicGlow", glow, true, false).AddComponent<UnitEffectBase>();
            GameObject blast = Effect("BigExplosion", glow, true, false);
            blast.AddComponent<Explosion>();
            Effect("FireballSkill", glow, true, false).AddComponent<SpecialAbility>();
            new GameObject("ShieldSkill").AddComponent<SpecialAbility>().cooldown = 8f;

            GameObject bolt = Projectile("Bolt", steel, 45f, 5f, 0.1f, 40f, 80f, sparks);
            Effect("BoltTrail", glow, false, true).transform.SetParent(bolt.transform, false);
            GameObject ball = Projectile("CannonBall", iron, 150f, 15f, 0.02f, 25f, 60f, blast);

            GameObject sword = Weapon("Weapon_Sword", "Sword");
            Part(sword, "Blade", "SwordBlade", new Vector3(0.1f, 1f, 0.05f), new Vector3(0f, 0.7f, 0f), steel, gold);
            Part(sword, "Grip", "SwordGrip", new Vector3(0.06f, 0.3f, 0.06f), Vector3.zero, wood);
            MeleeWeapon swordMelee = sword.AddComponent<MeleeWeapon>();
            swordMelee.internalCooldown = 1.2f; swordMelee.damage = 60f; swordMelee.curveForce = 120f;
            sword.AddComponent<CollisionWeapon>().damage = 60f;

            GameObject hammer = Weapon("Weapon_Hammer", "Hammer");
            Part(hammer, "Shaft", "HammerShaft", new Vector3(0.08f, 1.2f, 0.08f), Vector3.zero, wood, new Material(Shader.Find("Unlit/Texture")) { name = "Runes" });
            GameObject head = new GameObject("HammerHead");
            head.transform.SetParent(hammer.transform, false);
            head.transform.localPosition = new Vector3(0f, 0.65f, 0f);
            SkinnedMeshRenderer skinned = head.AddComponent<SkinnedMeshRenderer>();
            skinned.sharedMesh = NewMesh("HammerHeadSkinned", new Vector3(0.4f, 0.25f, 0.25f));
            skinned.sharedMaterials = new[] { iron };
            MeleeWeapon hammerMelee = hammer.AddComponent<MeleeWeapon>();
            hammerMelee.internalCooldown = 2f; hammerMelee.damage = 110f; hammerMelee.curveForce = 300f;
            hammer.AddComponent<CollisionWeapon>().damage = 110f;

            GameObject crossbow = Weapon("Weapon_Crossbow", "Crossbow");
            Part(crossbow, "Stock", "CrossbowStock", new Vector3(0.1f, 0.1f, 0.8f), Vector3.zero, wood);
            GameObject winch = Part(crossbow, "Winch", "CrossbowWinch", new Vector3(0.15f, 0.15f, 0.1f), new Vector3(0f, 0f, -0.3f), iron);
            Mesh limb = NewMesh("CrossbowLimb", new Vector3(0.4f, 0.05f, 0.05f));
            foreach (float side in new[] { -0.25f, 0.25f })
                Part(crossbow, side < 0f ? "LimbL" : "LimbR", "CrossbowLimb", Vector3.one, new Vector3(side, 0f, 0.35f), steel).GetComponent<MeshFilter>().sharedMesh = limb;
            Ranged(crossbow, bolt, 2f);
            RangeWeaponWindUp windUp = crossbow.AddComponent<RangeWeaponWindUp>();
            windUp.fireRateCurve = new AnimationCurve(new Keyframe(0f, 0.2f), new Keyframe(1f, 1f));
            windUp.rotationTransform = winch.transform;

            GameObject cannon = Weapon("Weapon_Cannon", "Cannon");
            Part(cannon, "Barrel", "CannonBarrel", new Vector3(0.3f, 0.3f, 1.2f), Vector3.zero, iron);
            Ranged(cannon, ball, 4f);
            cannon.AddComponent<RangeWeaponWindUp>().fireRateCurve = new AnimationCurve(new Keyframe(0f, 0.5f));
            cannon.AddComponent<SpecialAbility>();

            int id = 1;
            foreach (GameObject weapon in new[] { sword, hammer, crossbow, cannon })
                database.LandfallContentDatabase.m_weapons[new DatabaseID(0, id++)] = weapon;
        }
    }

    private static Material NewMaterial(string name, Color color)
    {
        Material material = new Material(Shader.Find("Standard")) { name = name };
        material.color = color;
        return material;
    }

    private static Mesh NewMesh(string name, Vector3 size)
    {
        // Sets vertexCount directly, which this stub's Mesh allows; in Unity, Mesh.vertexCount is
        // read-only and comes from the assigned vertices.
        return new Mesh { name = name, bounds = new Bounds(Vector3.zero, size), vertexCount = 24 };
    }

    private static GameObject Weapon(string objectName, string displayName)
    {
        GameObject weapon = new GameObject(objectName);
        weapon.AddComponent<WeaponItem>().Entity.Name = displayName;
        weapon.AddComponent<Rigidbody>();
        weapon.AddComponent<BoxCollider>();
        return weapon;
    }

    private static GameObject Part(GameObject weapon, string name, string meshName, Vector3 size, Vector3 position, params Material[] materials)
    {
        GameObject part = new GameObject(name);
        part.transform.SetParent(weapon.transform, false);
        part.transform.localPosition = position;
        part.AddComponent<MeshFilter>().sharedMesh = NewMesh(meshName, size);
        part.AddComponent<MeshRenderer>().sharedMaterials = materials;
        return part;
    }

    private static void Ranged(GameObject weapon, GameObject projectile, float cooldown)
    {
        RangeWeapon range = weapon.AddComponent<RangeWeapon>();
        range.internalCooldown = cooldown;
        range.ObjectToSpawn = projectile;
        range.shootPosition = weapon.transform.GetChild(0);
        weapon.AddComponent<CollisionWeapon>().damage = 20f;
    }

    private static GameObject Projectile(string name, Material material, float damage, float gravity, float drag, float speed, float range, GameObject hitEffect)
    {
        GameObject projectile = new GameObject(name);
        projectile.AddComponent<MeshFilter>().sharedMesh = NewMesh(name + "Mesh", new Vector3(0.1f, 0.1f, 0.4f));
        projectile.AddComponent<MeshRenderer>().sharedMaterial = material;
        projectile.AddComponent<Rigidbody>();
        projectile.AddComponent<SphereCollider>();
        projectile.AddComponent<CollisionWeapon>().damage = damage;
        MoveTransform move = projectile.AddComponent<MoveTransform>();
        move.gravity = gravity; move.drag = drag; move.selfImpulse = new Vector3(0f, 0f, speed);
        ProjectileHit hit = projectile.AddComponent<ProjectileHit>();
        hit.maxDistance = range; hit.hitEffect = hitEffect;
        return projectile;
    }

    private static GameObject Effect(string name, Material material, bool particles, bool trail)
    {
        GameObject effect = new GameObject(name);
        if (particles) { effect.AddComponent<ParticleSystem>(); effect.AddComponent<ParticleSystemRenderer>().sharedMaterial = material; }
        if (trail) effect.AddComponent<TrailRenderer>().sharedMaterial = material;
        return effect;
    }

    /// <summary>Builds a scene's objects: MainMenu has a canvas with its button container; Battle has no menu.</summary>
    public static void BuildScene(string sceneName)
    {
        new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
        GameObject camera = new GameObject("Main Camera", typeof(Camera));
        camera.transform.position = new Vector3(0f, 1f, -10f);
        if (sceneName != "MainMenu") return;

        GameObject canvas = new GameObject("MainMenuCanvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        GameObject menu = new GameObject("MainMenuButtons", typeof(RectTransform), typeof(VerticalLayoutGroup));
        menu.transform.SetParent(canvas.transform, false);
        MenuButton(menu.transform, "PlayButton", "PLAY", () => SceneManager.LoadScene("Battle"));
    }

    private static void MenuButton(Transform parent, string name, string label, UnityEngine.Events.UnityAction action)
    {
        GameObject button = new GameObject(name, typeof(Image), typeof(Button));
        button.transform.SetParent(parent, false);
        button.GetComponent<Button>().onClick.AddListener(action);
        GameObject text = new GameObject("Text", typeof(Text));
        text.transform.SetParent(button.transform, false);
        text.GetComponent<Text>().text = label;
    }
}
