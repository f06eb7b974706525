// Stand-in for MonoMod's IL editing (MonoMod.Cil): ILContext, ILCursor and the matchers the
// plug-in calls, over Mono.Cecil instructions. The real library is not served; a method is
// patched at run time through the real Lib.Harmony, whose transpiler hands its instructions over
// as Mono.Cecil instructions (opcodes mapped by value, operands as Harmony gives them) and takes
// them back, labels kept.
extern alias LibHarmony;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mono.Cecil.Cil;
using H = LibHarmony::HarmonyLib;
using Emit = System.Reflection.Emit;

namespace MonoMod.Cil
{
    public enum MoveType { Before, After }

    public class ILContext
    {
        public delegate void Manipulator(ILContext il);

        public List<Instruction> Instrs { get; } = new List<Instruction>();
    }

    public class ILCursor
    {
        private readonly ILContext context;
        private int index;
        // After a match before an instruction, the next search starts past it.
        private bool skipNext;

        public ILCursor(ILContext context) { this.context = context; }

        public int Index
        {
            get => index;
            set { index = value; skipNext = false; }
        }

        public Instruction Next => index < context.Instrs.Count ? context.Instrs[index] : null;

        public Instruction Prev => index > 0 ? context.Instrs[index - 1] : null;

        public bool TryGotoNext(params Func<Instruction, bool>[] predicates) => TryGotoNext(MoveType.Before, predicates);

        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            List<Instruction> instrs = context.Instrs;
            for (int i = index + (skipNext ? 1 : 0); i + predicates.Length <= instrs.Count; i++)
            {
                if (predicates.Where((match, j) => !match(instrs[i + j])).Any()) continue;
                Index = moveType == MoveType.After ? i + predicates.Length : i;
                skipNext = moveType == MoveType.Before;
                return true;
            }
            return false;
        }

        public ILCursor Remove()
        {
            context.Instrs.RemoveAt(index);
            return this;
        }

        /// <summary>
        /// Inserts the instruction before Next and moves past it.
        /// </summary>
        public ILCursor Emit(OpCode opcode, int operand)
        {
            context.Instrs.Insert(index, Instruction.Create(opcode, operand));
            Index++;
            return this;
        }
    }

    public static class ILPatternMatchingExt
    {
        public static bool MatchLdcR4(this Instruction instr, float value) =>
            instr.OpCode.Code == Code.Ldc_R4 && instr.Operand is float operand && operand == value;

        public static bool MatchLdcI4(this Instruction instr, int value)
        {
            Code code = instr.OpCode.Code;
            if (code >= Code.Ldc_I4_M1 && code <= Code.Ldc_I4_8) return code - Code.Ldc_I4_0 == value;
            return (code == Code.Ldc_I4_S || code == Code.Ldc_I4) && Convert.ToInt32(instr.Operand) == value;
        }

        public static bool MatchLdsfld(this Instruction instr, Type type, string name) =>
            instr.OpCode.Code == Code.Ldsfld && instr.Operand is FieldInfo field && field.DeclaringType == type && field.Name == name;
    }

    /// <summary>
    /// Applies the manipulators added for a method through one Harmony transpiler.
    /// </summary>
    internal static class ILHooks
    {
        internal static readonly H.Harmony Harmony = new H.Harmony("MonoMod.Cil");
        private static readonly Dictionary<MethodBase, ILContext.Manipulator> manipulators = new Dictionary<MethodBase, ILContext.Manipulator>();
        private static readonly Dictionary<short, OpCode> cecilOpCodes = typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(f => (OpCode)f.GetValue(null)).ToDictionary(o => o.Value);
        private static readonly Dictionary<short, Emit.OpCode> emitOpCodes = typeof(Emit.OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(f => (Emit.OpCode)f.GetValue(null)).ToDictionary(o => o.Value);

        /// <summary>
        /// Changes the method's manipulators and patches it again, so each runs once.
        /// </summary>
        internal static void Change(MethodBase method, Func<ILContext.Manipulator, ILContext.Manipulator> change)
        {
            manipulators.TryGetValue(method, out ILContext.Manipulator current);
            manipulators[method] = change(current);
            Harmony.Unpatch(method, H.HarmonyPatchType.Transpiler, Harmony.Id);
            Harmony.Patch(method, transpiler: new H.HarmonyMethod(typeof(ILHooks).GetMethod(nameof(Transpiler), BindingFlags.NonPublic | BindingFlags.Static)));
        }

        private static IEnumerable<H.CodeInstruction> Transpiler(IEnumerable<H.CodeInstruction> instructions, MethodBase original)
        {
            ILContext il = new ILContext();
            Dictionary<Instruction, H.CodeInstruction> given = new Dictionary<Instruction, H.CodeInstruction>();
            foreach (H.CodeInstruction code in instructions)
            {
                Instruction instr = Instruction.Create(OpCodes.Nop);
                instr.OpCode = cecilOpCodes[code.opcode.Value];
                instr.Operand = code.operand;
                il.Instrs.Add(instr);
                given[instr] = code;
            }
            manipulators[original]?.Invoke(il);
            return il.Instrs.Select(instr =>
            {
                H.CodeInstruction code = given.GetValueOrDefault(instr) ?? new H.CodeInstruction(Emit.OpCodes.Nop);
                code.opcode = emitOpCodes[instr.OpCode.Value];
                code.operand = instr.Operand;
                return code;
            });
        }
    }
}
