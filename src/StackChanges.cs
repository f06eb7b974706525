/*
 * Rebalances how several items scale with stack count, using values read from the BepInEx config.
 * Awake binds the config entries, rewrites the affected item descriptions from them, and then
 * installs the changes. A projectile spawn hook rescales damage by the ratio of configured to
 * vanilla totals. A stat hook adds the difference between configured and vanilla per-buff bonuses.
 * IL rewrites replace float literals for two items, and a Harmony IL patch replaces integer
 * literals in a getter.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using R2API;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using RoR2.Projectile;
using HarmonyLib;

namespace StackChanges
{
    /// <summary>
    /// These are hard dependencies, so BepInEx loads the language, content management and stat APIs
    /// first and does not load this plugin without them. The plugin GUID below is reused as the
    /// Harmony instance id.
    /// </summary>
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.recalculatestats", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin("com.Mitetix.StackChanges", "Pedantic Item Stack Changes", "1.0.3")]
    public class StackChanges : BaseUnityPlugin
    {
        /// <summary>
        /// Set to the running plugin at the start of Awake.
        /// </summary>
        public static StackChanges Instance { get; private set; }
        /// <summary>
        /// Config entries bound in BindConfigs, two per item: a first-stack value and a value for
        /// each additional stack. They are static so that the Harmony patch class can read the War
        /// Bonds pair.
        /// </summary>
        public static ConfigEntry<float> chronicExpansionBaseBuffValue;
        public static ConfigEntry<float> chronicExpansionAdditiveBuffValue;
        public static ConfigEntry<float> bolsteringLanternBaseBuffValue;
        public static ConfigEntry<float> bolsteringLanternAdditiveBuffValue;
        public static ConfigEntry<float> dynamiteFirstStackDamage;
        public static ConfigEntry<float> dynamiteAdditionalStackDamage;
        public static ConfigEntry<float> luminousShotFirstStackDamage;
        public static ConfigEntry<float> luminousShotAdditionalStackDamage;
        public static ConfigEntry<float> eclipseLiteBaseBarrier;
        public static ConfigEntry<float> eclipseLiteStackBarrier;
        public static ConfigEntry<float> runicLensBaseProcChance;
        public static ConfigEntry<float> runicLensStackProcChance;
        public static ConfigEntry<int> warBondsBaseBuffCount;
        public static ConfigEntry<int> warBondsStackBuffCount;
        public static ConfigEntry<float> myceliumCapFirstStackDamage;
        public static ConfigEntry<float> myceliumCapAdditionalStackDamage;

        public void Awake()
        {
            Instance = this;

            // Configs must be bound before UpdateItemDescriptions reads their Value, because until
            // then these static fields are null.
            BindConfigs();
            UpdateItemDescriptions();

            // PatchAll applies every HarmonyPatch-attributed class in this assembly, here the War
            // Bonds getter patch.
            Harmony harmony = new Harmony("com.Mitetix.StackChanges");
            harmony.PatchAll();

            // The projectile and stat hooks read Value on each call, so they follow the current
            // config. The two IL manipulators write the values they read into the method body as
            // constants.
            On.RoR2.Projectile.ProjectileController.Start += ProjectileController_Start;
            RecalculateStatsAPI.GetStatCoefficients += RecalculateStatsAPI_GetStatCoefficients;
            IL.RoR2.CharacterBody.OnSkillCooldown += CharacterBody_OnSkillCooldown_IL;
            IL.RoR2.GlobalEventManager.ProcessHitEnemy += GlobalEventManager_ProcessHitEnemy_IL;
        }

        /// <summary>
        /// Convenience method to bind all of our config values
        /// </summary>
        private void BindConfigs()
        {
            // Each Bind takes a section, a key, a default and a description, and the description
            // records the vanilla value. Several defaults differ from vanilla, so those items are
            // changed even without editing the config.
            chronicExpansionBaseBuffValue = Config.Bind<float>(
            "Chronic Expansion",
            "First Stack Buff",
            0.035f,
            "Vanilla = 0.035");

            chronicExpansionAdditiveBuffValue = Config.Bind<float>(
            "Chronic Expansion",
            "Additional Stack Buff",
            0.0175f,
            "Vanilla = 0.01");

            bolsteringLanternBaseBuffValue = Config.Bind<float>(
            "Bolstering Lantern",
            "First Stack Buff",
            0.1f,
            "Vanilla = 0.1");

            bolsteringLanternAdditiveBuffValue = Config.Bind<float>(
            "Bolstering Lantern",
            "Additional Stack Buff",
            0.05f,
            "Vanilla = 0.035");

            dynamiteFirstStackDamage = Config.Bind<float>(
            "Box of Dynamite",
            "Base Damage Coefficient",
            2.4f,
            "Vanilla = 2.4");

            dynamiteAdditionalStackDamage = Config.Bind<float>(
            "Box of Dynamite",
            "Extra Damage Coefficient per Stack",
            2.4f,
            "Vanilla = 0.85");

            luminousShotFirstStackDamage = Config.Bind<float>(
            "Luminous Shot",
            "Base Damage Coefficient",
            1.2f,
            "Vanilla = 1.75");

            luminousShotAdditionalStackDamage = Config.Bind<float>(
            "Luminous Shot",
            "Extra Damage Coefficient per Stack",
            0.6f,
            "Vanilla = 0.5");

            eclipseLiteBaseBarrier = Config.Bind<float>(
            "Eclipse Lite",
            "Base Barrier",
            0.008f,
            "Vanilla = 0.01");

            eclipseLiteStackBarrier = Config.Bind<float>(
            "Eclipse Lite",
            "Extra Barrier per Stack",
            0.004f,
            "Vanilla = 0.0025");

            runicLensBaseProcChance = Config.Bind<float>(
            "Runic Lens",
            "Base Chance Increase per 100% Damage",
            3f,
            "Vanilla = 3.0");

            runicLensStackProcChance = Config.Bind<float>(
            "Runic Lens",
            "Extra Chance Increase per 100% Damage per Stack",
            0f,
            "Vanilla = 3.0");

            warBondsBaseBuffCount = Config.Bind<int>(
            "War Bonds",
            "Base Max Buff Count",
            15,
            "Vanilla = 15");

            warBondsStackBuffCount = Config.Bind<int>(
            "War Bonds",
            "Extra Max Buff Count per Stack",
            0,
            "Vanilla = 5");

            myceliumCapFirstStackDamage = Config.Bind<float>(
            "Mycelium Cap",
            "Base Damage Coefficient",
            10f,
            "Vanilla = 10.0");

            myceliumCapAdditionalStackDamage = Config.Bind<float>(
            "Mycelium Cap",
            "Extra Damage Coefficient per Stack",
            10f,
            "Vanilla = 2.0");
        }

        /// <summary>
        /// Updates item tooltips that have been changed
        /// </summary>
        private void UpdateItemDescriptions()
        {
            // Each call replaces the text for one item description token. Fractional settings are
            // multiplied by 100 so they read as percentages, while the Runic Lens chances and War
            // Bonds counts are inserted as stored. Numbers with no config entry, such as the
            // 10-buff cap and the 7s duration here, stay fixed in the text.
            LanguageAPI.Add("ITEM_INCREASEDAMAGEONMULTIKILL_DESC",
                string.Format("Killing an enemy increases your damage by <style=cIsDamage>{0}%</style> <style=cStack>(+{1}% per stack)</style>, up to <style=cIsUtility>10</style> <style=cStack>(+5 per stack)</style>, for <style=cIsUtility>7s</style>. Dealing damage refreshes the timer.",
                chronicExpansionBaseBuffValue.Value * 100,
                chronicExpansionAdditiveBuffValue.Value * 100));

            LanguageAPI.Add("ITEM_ATTACKSPEEDPERNEARBYALLYORENEMY_DESC",
                string.Format("Increase your <style=cIsDamage>attack speed</style> by <style=cIsDamage>{0}%</style> <style=cStack>(+{1}% per stack)</style> for up to <style=cIsUtility>3</style> <style=cStack>(+1 per stack)</style> enemies and allies within <style=cIsUtility>20</style> meters.",
                bolsteringLanternBaseBuffValue.Value * 100,
                bolsteringLanternAdditiveBuffValue.Value * 100));

            LanguageAPI.Add("ITEM_DRONESDROPDYNAMITE_DESC",
                string.Format("Gain <style=cIsDamage>Lt. Droneboy</style>. While in combat, your drones drop sticks of dynamite that detonate for <style=cIsDamage>{0}% damage</style> <style=cStack>(+{1}% per stack)</style>, stunning enemies. Recharges after <style=cIsUtility>10</style> seconds.",
                dynamiteFirstStackDamage.Value * 100,
                dynamiteAdditionalStackDamage.Value * 100));

            LanguageAPI.Add("ITEM_INCREASEPRIMARYDAMAGE_DESC",
                string.Format("Activating your <style=cIsUtility>Secondary skill</style> stores up to <style=cIsUtility>5 charges</style> <style=cStack>(+1 per stack)</style>. Requires <style=cIsUtility>3 charges</style> for your <style=cIsUtility>Primary skill</style> to fire lightning strikes, dealing <style=cIsDamage>{0}% TOTAL damage</style> <style=cStack>(+{1}% per stack)</style> each. <style=cIsUtility>Reduces Secondary skill cooldown by 20%</style>.",
                luminousShotFirstStackDamage.Value * 100,
                luminousShotAdditionalStackDamage.Value * 100));

            LanguageAPI.Add("ITEM_BARRIERONCOOLDOWN_DESC",
                string.Format("When a skill comes off cooldown, gain a <style=cIsDamage>temporary barrier</style> for <style=cIsHealing>{0}%</style> <style=cStack>(+{1}% per stack)</style> of your maximum health per second of the skill's base cooldown.",
                eclipseLiteBaseBarrier.Value * 100,
                eclipseLiteStackBarrier.Value * 100));

            LanguageAPI.Add("ITEM_METEORATTACKONHIGHDAMAGE_DESC",
                string.Format("<style=cIsDamage>3%</style> chance on hit to call down a meteor, dealing <style=cIsDamage>2000%</style> base damage. Every <style=cIsDamage>100%</style> attack damage dealt increases the activation chance by <style=cIsDamage>{0}%</style> <style=cStack>(+{1}% per stack)</style> and damage by <style=cIsDamage>150%</style> <style=cStack>(+50% per stack)</style>.",
                runicLensBaseProcChance.Value,
                runicLensStackProcChance.Value));

            LanguageAPI.Add("ITEM_BARRAGEONBOSS_DESC",
                string.Format("During boss events, <style=cIsUtility>5</style> missiles bombard the area, dealing <style=cIsDamage>2.5%</style> <style=cStack>(+2.5% per stack)</style> <style=cIsDamage>of boss' Max Health in damage</style>. Before the boss event, gain additional missiles, up to a maximum of <style=cIsUtility>{0}</style> <style=cStack>(+{1} per stack)</style>, per <style=cIsUtility>50</style> gold gained. <style=cIsUtility>Gold requirement scales over time</style>.",
                warBondsBaseBuffCount.Value,
                warBondsStackBuffCount.Value));

            LanguageAPI.Add("ITEM_MUSHSHOT_DESC",
                string.Format("<style=cIsUtility>Nullifies fall damage.</style> Hitting the ground at a great enough speed creates <style=cIsUtility>3</style> damaging spore clouds on impact that deal <style=cIsDamage>{0}%</style> <style=cStack>(+{1}% per stack)</style> damage each over <style=cIsUtility>10s</style>.",
                myceliumCapFirstStackDamage.Value * 100,
                myceliumCapAdditionalStackDamage.Value * 100));
        }

        /// <summary>
        /// Recalculates projectile damage on spawn (with stack checking)
        /// This is intended for vanilla items with a scaling damage formula, where we don't want to edit the actual itemDef as well
        /// So we manually recreate that vanilla formula and change the base/stack damage values within this mod's configs!
        /// </summary>
        /// <param name="controller">The spawned projectile</param>
        /// <param name="item">The item whose stack count is checked on the owner</param>
        /// <param name="vanillaBase">Vanilla first stack damage coefficient</param>
        /// <param name="vanillaStack">Vanilla additional stack damage coefficient</param>
        /// <param name="customBase">Configured first stack damage coefficient</param>
        /// <param name="customStack">Configured additional stack damage coefficient</param>
        private void ScaleProjectile(RoR2.Projectile.ProjectileController controller, ItemDef item, float vanillaBase, float vanillaStack, float customBase, float customStack)
        {
            // If the owner is missing, the null-conditional gives a null body and the projectile
            // keeps its damage.
            CharacterBody body = controller.owner?.GetComponent<CharacterBody>();
            if (body == null) return;

            int stacks = body.inventory.GetItemCountEffective(item);

            // Owners without the item keep the unmodified damage. This check also guarantees
            // stacks - 1 is at least zero in the formulas below.
            if (stacks <= 0) return;

            ProjectileDamage projectileDamage = controller.GetComponent<ProjectileDamage>();
            if (!projectileDamage) return;

            // Both totals are the first-stack value plus the per-stack value for each stack after
            // the first. Example for dynamite at 3 stacks with default config: vanilla 2.4 + 0.85
            // * 2 = 4.1, custom 2.4 + 2.4 * 2 = 7.2, so damage is multiplied by about 1.756.
            float vanillaTotal = vanillaBase + vanillaStack * (stacks - 1);
            float customTotal = customBase + customStack * (stacks - 1);

            // Multiplying by the ratio, rather than assigning a value, keeps whatever other
            // factors the damage already contains and swaps only the coefficient. The result
            // matches the configured value only if the existing damage was built from
            // vanillaTotal. vanillaTotal stays positive because each caller passes positive
            // vanilla values.
            projectileDamage.damage *= (customTotal / vanillaTotal);
        }

        /// <summary>
        /// Recalculates stat values to reflect custom values (multikill and bolstering lantern)
        /// </summary>
        private void RecalculateStatsAPI_GetStatCoefficients(CharacterBody sender, RecalculateStatsAPI.StatHookEventArgs args)
        {
            // Bodies without an inventory get no adjustment.
            if (sender.inventory == null) return;

            int buffCount_Multikill = sender.GetBuffCount(RoR2.DLC2Content.Buffs.IncreaseDamageBuff);
            int itemCount_Multikill = sender.inventory.GetItemCountEffective(RoR2.DLC2Content.Items.IncreaseDamageOnMultiKill);

            // Only the difference between the configured bonus and the hardcoded vanilla per-buff
            // bonus is added, once per buff. The net result equals the configured value only while
            // the game's own bonus uses these same vanilla numbers. Example: 2 stacks and 10 buffs
            // give (0.0525 - 0.045) * 10 = 0.075 added to the damage multiplier.
            if (itemCount_Multikill > 0)
            {
                float vanillaMultiplier = 0.035f + (0.01f * (itemCount_Multikill - 1));
                float modifiedMultiplier = chronicExpansionBaseBuffValue.Value + (chronicExpansionAdditiveBuffValue.Value * (itemCount_Multikill - 1));
                args.damageMultAdd += (modifiedMultiplier - vanillaMultiplier) * buffCount_Multikill;
            }

            int buffCount_Lantern = sender.GetBuffCount(RoR2.DLC2Content.Buffs.AttackSpeedPerNearbyAllyOrEnemyBuff);
            int itemCount_Lantern = sender.inventory.GetItemCountEffective(RoR2.DLC2Content.Items.AttackSpeedPerNearbyAllyOrEnemy);

            // Attack speed uses the same delta approach. Example: 3 stacks and 5 buffs give
            // vanilla 0.1 + 0.035 * 2 = 0.17 and default config 0.1 + 0.05 * 2 = 0.2, adding 0.03
            // * 5 = 0.15.
            if (itemCount_Lantern > 0)
            {
                float vanillaMultiplier = 0.1f + (0.035f * (itemCount_Lantern - 1));
                float modifiedMultiplier = bolsteringLanternBaseBuffValue.Value + (bolsteringLanternAdditiveBuffValue.Value * (itemCount_Lantern - 1));
                args.attackSpeedMultAdd += (modifiedMultiplier - vanillaMultiplier) * buffCount_Lantern;
            }
        }

        /// <summary>
        /// Hook for projectile spawn used to recalculate projectile damage
        /// </summary>
        private void ProjectileController_Start(On.RoR2.Projectile.ProjectileController.orig_Start orig, RoR2.Projectile.ProjectileController self)
        {
            // The original Start runs first, and ScaleProjectile rescales the damage value it
            // leaves behind.
            orig(self);
            // StartsWith is used instead of equality so that instantiated copies, which Unity
            // names with a (Clone) suffix, still match. Each branch passes the vanilla
            // coefficients that ScaleProjectile divides out.
            if (self.name.StartsWith("DynamiteProjectile"))
            {
                ScaleProjectile(self, RoR2.DLC3Content.Items.DronesDropDynamite, 2.4f, 0.85f, dynamiteFirstStackDamage.Value, dynamiteAdditionalStackDamage.Value);
            }
            if (self.name.StartsWith("LuminousShotProjectile"))
            {
                ScaleProjectile(self, RoR2.DLC2Content.Items.IncreasePrimaryDamage, 1.75f, 0.5f, luminousShotFirstStackDamage.Value, luminousShotAdditionalStackDamage.Value);
            }
            // Both name prefixes share the Mycelium Cap scaling. At 2 stacks with default config
            // the ratio is (10 + 10) / (10 + 2), about 1.667.
            if (self.name.StartsWith("MushShotProjectile") || self.name.StartsWith("MyceliumCapProjectile"))
            {
                ScaleProjectile(self, RoR2.DLC4Content.Items.MushShot, 10, 2f, myceliumCapFirstStackDamage.Value, myceliumCapAdditionalStackDamage.Value);
            }
        }

        /// <summary>
        /// IL Hook for eclipse lite to increase barrier gain
        /// </summary>
        private void CharacterBody_OnSkillCooldown_IL(MonoMod.Cil.ILContext il)
        {
            // Only the first 0.01 literal is replaced. The search for 0.0025 then continues from
            // that point, so only a stack literal that follows the base literal is changed.
            ILCursor c = new ILCursor(il);
            if(c.TryGotoNext(x => x.MatchLdcR4(0.01f)))
            {
                // Setting Operand changes the literal in place, so the instruction count and any
                // branches that target the instruction stay as they were.
                c.Next.Operand = eclipseLiteBaseBarrier.Value;
            }
            if(c.TryGotoNext(x => x.MatchLdcR4(0.0025f)))
            {
                c.Next.Operand = eclipseLiteStackBarrier.Value;
            }
        }

        /// <summary>
        /// IL Hook for runic lens to increase proc chance 
        /// </summary>
        private void GlobalEventManager_ProcessHitEnemy_IL(MonoMod.Cil.ILContext il)
        {
            ILCursor c = new ILCursor(il);

            // Both searches begin after the first load of the Runic Lens item field, so 3.0
            // literals earlier in the method are left alone.
            if(c.TryGotoNext(
                x => x.MatchLdsfld(typeof(RoR2.DLC2Content.Items), "MeteorAttackOnHighDamage")))
            {
                // The first 3.0 after the anchor takes the per-stack setting and the next one
                // takes the base setting, because each search moves forward from where the last
                // one stopped.
                if(c.TryGotoNext(x => x.MatchLdcR4(3)))
                {
                    c.Next.Operand = runicLensStackProcChance.Value;
                }
                if(c.TryGotoNext(x => x.MatchLdcR4(3)))
                {
                    c.Next.Operand = runicLensBaseProcChance.Value;
                }
            }
        }
    }

    /// <summary>
    /// IL patch for war bonds to change the max buff count
    /// </summary>
    [HarmonyPatch(typeof(RoR2.BarrageOnBossBehaviour), "maxBuffCount", MethodType.Getter)]
    public class BarrageOnBossBehaviour_maxBuffCount_Patch
    {
        [HarmonyILManipulator]
        public static void ILManipulator(MonoMod.Cil.ILContext il)
        {
            // Replaces the constants 15 and 5 in the getter with the configured base and per-stack
            // counts, read when Harmony runs this manipulator.
            ILCursor c = new ILCursor(il);
            Instruction baseBuffCount = null;

            // MoveType.After followed by Index-- puts the cursor just before the matched load.
            // Remove deletes that load and Emit inserts the replacement in the same place. c.Prev
            // is then the new instruction, which is kept so the next search can skip it.
            if (c.TryGotoNext(MoveType.After, x => x.MatchLdcI4(15)))
            {
                c.Index--;
                c.Remove();
                c.Emit(OpCodes.Ldc_I4, StackChanges.warBondsBaseBuffCount.Value);
                baseBuffCount = c.Prev;
            }

            // The cursor resets to the start so that a 5 located before the 15 is still found. The
            // first 5 anywhere in the getter, other than the base count just emitted, is the one
            // replaced.
            c.Index = 0;
            // Excluding baseBuffCount matters when the base setting is 5, since the ldc.i4 5 just
            // emitted would otherwise be found and overwritten with the per-stack value.
            if (c.TryGotoNext(MoveType.After, x => x != baseBuffCount && x.MatchLdcI4(5)))
            {
                c.Index--;
                c.Remove();
                c.Emit(OpCodes.Ldc_I4, StackChanges.warBondsStackBuffCount.Value);
            }
        }
    }
}
