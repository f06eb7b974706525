// The start: does the host's part. It loads the plug-in as the mod loader does, from the current
// folder as the game folder, then plays the game once for a body holding N of every item.
using System;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

// The first argument is the item count N; int.Parse throws on text that is not a whole number.
int n = args.Length > 0 ? int.Parse(args[0]) : 1;
// AddComponent runs the plug-in's Awake, if it has one, so all the prints below follow that setup.
new GameObject("BepInEx_Manager").AddComponent<StackChanges.StackChanges>();

foreach (string token in new[] { "INCREASEDAMAGEONMULTIKILL", "ATTACKSPEEDPERNEARBYALLYORENEMY", "DRONESDROPDYNAMITE",
    "INCREASEPRIMARYDAMAGE", "BARRIERONCOOLDOWN", "METEORATTACKONHIGHDAMAGE", "BARRAGEONBOSS", "MUSHSHOT" })
{
    // GetString returns the token itself when no text is stored for it.
    Console.WriteLine($"{token}: {Language.GetString($"ITEM_{token}_DESC")}");
}

CharacterBody body = new GameObject("Body").AddComponent<CharacterBody>();
body.inventory = new Inventory();
foreach (ItemDef item in new[] { DLC2Content.Items.IncreaseDamageOnMultiKill, DLC2Content.Items.AttackSpeedPerNearbyAllyOrEnemy,
    DLC2Content.Items.IncreasePrimaryDamage, DLC2Content.Items.MeteorAttackOnHighDamage, DLC2Content.Items.BarrierOnCooldown,
    DLC3Content.Items.DronesDropDynamite, DLC4Content.Items.MushShot })
{
    body.inventory.GiveItem(item, n);
}
body.baseDamage = 10;
body.maxHealth = 100;
body.SetBuffCount(DLC2Content.Buffs.IncreaseDamageBuff, 5);
body.SetBuffCount(DLC2Content.Buffs.AttackSpeedPerNearbyAllyOrEnemyBuff, 4);
body.RecalculateStats();
Console.WriteLine($"Damage with 5 Chronic Expansion buffs: {body.damage}; attack speed with 4 Bolstering Lantern buffs: {body.attackSpeed}");

// Vanilla coefficients at N stacks; for N = 1 they are 2.4, 1.75 and 10, so 24, 17.5 and 100
// damage.
foreach ((string name, float vanilla) in new[] { ("DynamiteProjectile(Clone)", 2.4f + 0.85f * (n - 1)),
    ("LuminousShotProjectile(Clone)", 1.75f + 0.5f * (n - 1)), ("MushShotProjectile(Clone)", 10f + 2f * (n - 1)) })
{
    GameObject projectile = new GameObject(name);
    projectile.AddComponent<ProjectileController>().owner = body.gameObject;
    ProjectileDamage damage = projectile.AddComponent<ProjectileDamage>();
    damage.damage = vanilla * body.baseDamage;
    Console.Write($"{name}: {damage.damage} -> ");
    // AddComponent runs only Awake, so Start is called here; the owner must already be set above.
    projectile.GetComponent<ProjectileController>().Start();
    Console.WriteLine(damage.damage);
}

// Vanilla for N = 1: 100 × 10 × 0.01 = 10 barrier.
body.OnSkillCooldown(10);
Console.WriteLine($"Barrier after a 10 s skill comes off cooldown: {body.barrier}");

GlobalEventManager events = new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();
// A coefficient of 2 is a 200% hit; vanilla for N = 1 gives 2 × 3 + 3 = 9%.
events.ProcessHitEnemy(body, 2);
Console.WriteLine($"Meteor chance of a 200% hit: {events.meteorChance}%");

BarrageOnBossBehaviour warBonds = body.gameObject.AddComponent<BarrageOnBossBehaviour>();
// The getter works the count out from stack on every read; vanilla for N = 1 is 15.
warBonds.stack = n;
Console.WriteLine($"War Bonds maxBuffCount: {warBonds.maxBuffCount}");
