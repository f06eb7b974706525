// Stand-in for the game: the content, body, inventory and item code the plug-in reads or patches,
// holding the vanilla numbers in its own method bodies. The real game cannot run here. Methods the
// plug-in patches are never inlined, so a patch reaches every caller.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using R2API;
using UnityEngine;

namespace RoR2
{
    public class ItemDef { }

    public class BuffDef { }

    public static class DLC2Content
    {
        public static class Items
        {
            public static ItemDef IncreaseDamageOnMultiKill = new ItemDef();
            public static ItemDef AttackSpeedPerNearbyAllyOrEnemy = new ItemDef();
            public static ItemDef IncreasePrimaryDamage = new ItemDef();
            public static ItemDef MeteorAttackOnHighDamage = new ItemDef();
            public static ItemDef BarrierOnCooldown = new ItemDef();
        }

        public static class Buffs
        {
            public static BuffDef IncreaseDamageBuff = new BuffDef();
            public static BuffDef AttackSpeedPerNearbyAllyOrEnemyBuff = new BuffDef();
        }
    }

    public static class DLC3Content
    {
        public static class Items
        {
            public static ItemDef DronesDropDynamite = new ItemDef();
        }
    }

    public static class DLC4Content
    {
        public static class Items
        {
            public static ItemDef MushShot = new ItemDef();
        }
    }

    public static class Language
    {
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        /// <summary>
        /// The string for token, or the token itself when it has none.
        /// </summary>
        public static string GetString(string token) => strings.TryGetValue(token, out string text) ? text : token;
    }

    public class Inventory
    {
        private readonly Dictionary<ItemDef, int> items = new Dictionary<ItemDef, int>();

        public void GiveItem(ItemDef item, int count = 1) => items[item] = GetItemCountEffective(item) + count;

        public int GetItemCountEffective(ItemDef item) => items.TryGetValue(item, out int count) ? count : 0;
    }

    public class CharacterBody : MonoBehaviour
    {
        private readonly Dictionary<BuffDef, int> buffs = new Dictionary<BuffDef, int>();
        public Inventory inventory;
        public float baseDamage;
        public float baseAttackSpeed = 1;
        public float damage;
        public float attackSpeed;
        public float maxHealth;
        public float barrier;

        public int GetBuffCount(BuffDef buff) => buffs.TryGetValue(buff, out int count) ? count : 0;

        public void SetBuffCount(BuffDef buff, int count) => buffs[buff] = count;

        /// <summary>
        /// Chronic Expansion and Bolstering Lantern give their vanilla bonus per buff; the
        /// stat hooks' sums are added to the same multipliers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            float damageMult = 1;
            float attackSpeedMult = 1;
            if (inventory != null)
            {
                int multiKill = inventory.GetItemCountEffective(DLC2Content.Items.IncreaseDamageOnMultiKill);
                if (multiKill > 0) damageMult += (0.035f + 0.01f * (multiKill - 1)) * GetBuffCount(DLC2Content.Buffs.IncreaseDamageBuff);
                int lantern = inventory.GetItemCountEffective(DLC2Content.Items.AttackSpeedPerNearbyAllyOrEnemy);
                if (lantern > 0) attackSpeedMult += (0.1f + 0.035f * (lantern - 1)) * GetBuffCount(DLC2Content.Buffs.AttackSpeedPerNearbyAllyOrEnemyBuff);
            }
            RecalculateStatsAPI.StatHookEventArgs args = RecalculateStatsAPI.Collect(this);
            damage = baseDamage * (damageMult + args.damageMultAdd);
            attackSpeed = baseAttackSpeed * (attackSpeedMult + args.attackSpeedMultAdd);
        }

        /// <summary>
        /// Eclipse Lite: a skill coming off cooldown gives barrier for a share of max health per
        /// second of the skill's base cooldown.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSkillCooldown(float skillBaseCooldown)
        {
            int stacks = inventory.GetItemCountEffective(DLC2Content.Items.BarrierOnCooldown);
            if (stacks > 0) barrier += maxHealth * skillBaseCooldown * (0.01f + 0.0025f * (stacks - 1));
        }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        /// <summary>
        /// The Runic Lens meteor chance in percent worked out by the last hit.
        /// </summary>
        public float meteorChance;

        /// <summary>
        /// Runic Lens: 3% on hit, plus 3% (+3% per stack) per 100% damage of the hit.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessHitEnemy(CharacterBody attacker, float damageCoefficient)
        {
            int stacks = attacker.inventory.GetItemCountEffective(DLC2Content.Items.MeteorAttackOnHighDamage);
            meteorChance = stacks > 0 ? damageCoefficient * (3f * (stacks - 1) + 3f) + 3f : 0;
        }
    }

    public class BarrageOnBossBehaviour : MonoBehaviour
    {
        public int stack;

        public int maxBuffCount
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => 15 + 5 * (stack - 1);
        }
    }
}

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() { }
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
    }
}
