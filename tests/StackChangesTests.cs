/*
 * Loads the plug-in once into a new temporary game folder whose config file sets only the two War
 * Bonds values, then checks each changed item against numbers traced from those values and the
 * defaults of the settings the file lacks. Every test builds its own bodies through the Body and
 * Fire helpers, but all tests share the one load, its hooks and the process-wide current folder,
 * so none of them may load the plug-in again or change folders.
 */
using System.IO;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

public class StackChangesTests
{
    /// <summary>
    /// Relative to the current folder, so it points into the temporary folder once the static
    /// constructor has moved there.
    /// </summary>
    private static readonly string ConfigPath = Path.Combine("BepInEx", "config", "com.Mitetix.StackChanges.cfg");

    // The plug-in is loaded once for the whole run, as the loader does: a hook added twice
    // applies twice. The config file holds only the War Bonds values these tests need.
    static StackChangesTests()
    {
        string game = Directory.CreateTempSubdirectory().FullName;
        // Must come before the plug-in is made, since its base constructor opens this relative
        // path and reads it at once.
        Directory.SetCurrentDirectory(game);
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        // Lines are trimmed on reading, so "\n" endings suffice; settings absent here are written
        // back with their defaults.
        File.WriteAllText(ConfigPath, "[War Bonds]\nBase Max Buff Count = 5\nExtra Max Buff Count per Stack = 2\n");
        new GameObject("BepInEx_Manager").AddComponent<StackChanges.StackChanges>();
    }

    /// <summary>
    /// The body has baseDamage and maxHealth 0 and baseAttackSpeed 1 until a test sets them.
    /// </summary>
    private static CharacterBody Body(ItemDef item, int count)
    {
        CharacterBody body = new GameObject("Body").AddComponent<CharacterBody>();
        body.inventory = new Inventory();
        body.inventory.GiveItem(item, count);
        return body;
    }

    [Fact]
    public void SettingsAreReadFromTheFileAndMissingOnesWrittenWithTheirDefault()
    {
        Assert.Equal(5, StackChanges.StackChanges.warBondsBaseBuffCount.Value);
        // 0.035 is the default, since the file written above has no Chronic Expansion section.
        Assert.Equal(0.035f, StackChanges.StackChanges.chronicExpansionBaseBuffValue.Value);
        string file = File.ReadAllText(ConfigPath);
        Assert.Contains("Base Max Buff Count = 5", file);
        // Bind rewrites the whole file after each entry, in lines ending with the platform's
        // newline, so endings are normalised before matching.
        Assert.Contains("[Chronic Expansion]\n\n## Vanilla = 0.035\nFirst Stack Buff = 0.035", file.ReplaceLineEndings("\n"));
    }

    [Fact]
    public void DescriptionsShowTheSettings()
    {
        Assert.Contains("<style=cIsDamage>3.5%</style> <style=cStack>(+1.75% per stack)</style>", Language.GetString("ITEM_INCREASEDAMAGEONMULTIKILL_DESC"));
        Assert.Contains("by <style=cIsDamage>3%</style> <style=cStack>(+0% per stack)</style>", Language.GetString("ITEM_METEORATTACKONHIGHDAMAGE_DESC"));
        Assert.Contains("<style=cIsUtility>5</style> <style=cStack>(+2 per stack)</style>", Language.GetString("ITEM_BARRAGEONBOSS_DESC"));
    }

    [Fact]
    public void StatBonusesAddOnlyTheDifferenceToVanilla()
    {
        CharacterBody multiKill = Body(DLC2Content.Items.IncreaseDamageOnMultiKill, 2);
        multiKill.baseDamage = 10;
        multiKill.SetBuffCount(DLC2Content.Buffs.IncreaseDamageBuff, 5);
        multiKill.RecalculateStats();
        // Two stacks and 5 buffs: vanilla gives 0.045 × 5 = 0.225, so 12.25; 3.5% + 1.75% = 0.0525
        // × 5 = 0.2625 gives 12.625.
        Assert.Equal(12.625f, multiKill.damage, 4);

        CharacterBody lantern = Body(DLC2Content.Items.AttackSpeedPerNearbyAllyOrEnemy, 3);
        lantern.SetBuffCount(DLC2Content.Buffs.AttackSpeedPerNearbyAllyOrEnemyBuff, 4);
        lantern.RecalculateStats();
        // Vanilla at 3 stacks is 0.17 per buff; the expected 0.2 per buff means the hook adds only
        // 0.03 × 4.
        Assert.Equal(1 + 0.2f * 4, lantern.attackSpeed, 4);

        // Without the item, or without an inventory, the buffs give nothing beyond vanilla.
        CharacterBody noItem = Body(DLC4Content.Items.MushShot, 1);
        // With no inventory, RecalculateStats skips its item branch, so only the stat hooks could
        // change these numbers.
        CharacterBody noInventory = new GameObject("Body").AddComponent<CharacterBody>();
        foreach (CharacterBody body in new[] { noItem, noInventory })
        {
            body.baseDamage = 10;
            body.SetBuffCount(DLC2Content.Buffs.IncreaseDamageBuff, 5);
            body.SetBuffCount(DLC2Content.Buffs.AttackSpeedPerNearbyAllyOrEnemyBuff, 4);
            body.RecalculateStats();
            Assert.Equal(10, body.damage);
            Assert.Equal(1, body.attackSpeed);
        }
    }

    private static float Fire(string name, GameObject owner, float damage, bool withDamage = true)
    {
        GameObject projectile = new GameObject(name);
        projectile.AddComponent<ProjectileController>().owner = owner;
        if (withDamage) projectile.AddComponent<ProjectileDamage>().damage = damage;
        projectile.GetComponent<ProjectileController>().Start();
        // Without a ProjectileDamage the given damage comes back, so such a call only checks that
        // Start runs without failing.
        return withDamage ? projectile.GetComponent<ProjectileDamage>().damage : damage;
    }

    [Fact]
    public void ProjectileDamageFollowsTheSettings()
    {
        // 41 is the vanilla 2.4 + 0.85 × 2 = 4.1 at 3 stacks, times a base damage of 10; likewise
        // 22.5 and 120 below.
        Assert.Equal(72, Fire("DynamiteProjectile(Clone)", Body(DLC3Content.Items.DronesDropDynamite, 3).gameObject, 41), 3);
        Assert.Equal(18, Fire("LuminousShotProjectile(Clone)", Body(DLC2Content.Items.IncreasePrimaryDamage, 2).gameObject, 22.5f), 3);
        GameObject mush = Body(DLC4Content.Items.MushShot, 2).gameObject;
        Assert.Equal(200, Fire("MushShotProjectile(Clone)", mush, 120), 3);
        // The same owner and item, but a different projectile name.
        Assert.Equal(200, Fire("MyceliumCapProjectile(Clone)", mush, 120), 3);

        // An owner without a body, an owner without the item, and no ProjectileDamage keep the damage.
        Assert.Equal(41, Fire("DynamiteProjectile(Clone)", new GameObject("NoBody"), 41));
        // This owner holds MushShot, not the dynamite item.
        Assert.Equal(41, Fire("DynamiteProjectile(Clone)", mush, 41));
        Assert.Equal(41, Fire("DynamiteProjectile(Clone)", Body(DLC3Content.Items.DronesDropDynamite, 3).gameObject, 41, withDamage: false));
    }

    [Fact]
    public void EclipseLiteBarrierFollowsTheSettings()
    {
        CharacterBody body = Body(DLC2Content.Items.BarrierOnCooldown, 2);
        body.maxHealth = 100;
        body.OnSkillCooldown(10);
        // Vanilla would give 100 × 10 × 0.0125 = 12.5.
        Assert.Equal(12, body.barrier, 4);
    }

    [Fact]
    public void RunicLensChanceFollowsTheSettings()
    {
        GlobalEventManager events = new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();
        events.ProcessHitEnemy(Body(DLC2Content.Items.MeteorAttackOnHighDamage, 2), 2);
        // 3% with no per-stack gain: 2 × 3 + 3 = 9, where vanilla gives 2 × 6 + 3 = 15.
        Assert.Equal(9, events.meteorChance, 4);
    }

    [Fact]
    public void WarBondsMaxBuffCountFollowsTheSettings()
    {
        BarrageOnBossBehaviour warBonds = new GameObject("Boss").AddComponent<BarrageOnBossBehaviour>();
        // From the file: 5 + 2 × (3 − 1) = 9, where vanilla gives 15 + 5 × 2 = 25.
        warBonds.stack = 3;
        // The configured base count 5 is not taken for the vanilla per-stack 5.
        Assert.Equal(9, warBonds.maxBuffCount);
    }
}
