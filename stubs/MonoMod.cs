// Stand-in for MonoMod: ILHook, ILContext, ILCursor and DynamicMethodDefinition on the real Mono.Cecil.
// ILHook hands the patching on to Lib.Harmony: a Harmony transpiler turns the method's instructions
// into Cecil instructions, runs every manipulator hooked on that method in order, and turns the
// result back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using CecilOpCode = Mono.Cecil.Cil.OpCode;
using CecilOpCodes = Mono.Cecil.Cil.OpCodes;
using EmitOpCode = System.Reflection.Emit.OpCode;
using EmitOpCodes = System.Reflection.Emit.OpCodes;

namespace MonoMod.RuntimeDetour
{
    public class ILHook : IDisposable
    {
        private static readonly Harmony _harmony = new Harmony("MonoMod.RuntimeDetour.ILHook");
        private static readonly Dictionary<MethodBase, List<ILContext.Manipulator>> _hooks = new Dictionary<MethodBase, List<ILContext.Manipulator>>();
        private static readonly Dictionary<short, CecilOpCode> _toCecil = typeof(CecilOpCodes).GetFields()
            .Select(f => (CecilOpCode)f.GetValue(null)).ToDictionary(o => o.Value);
        private static readonly Dictionary<short, EmitOpCode> _toEmit = typeof(EmitOpCodes).GetFields()
            .Select(f => (EmitOpCode)f.GetValue(null)).ToDictionary(o => o.Value);

        private readonly MethodBase _method;
        private readonly ILContext.Manipulator _manipulator;

        public ILHook(MethodBase method, ILContext.Manipulator manipulator)
        {
            _method = method;
            _manipulator = manipulator;
            if (!_hooks.TryGetValue(method, out List<ILContext.Manipulator> list)) _hooks[method] = list = new List<ILContext.Manipulator>();
            list.Add(manipulator);
            Apply(method);
        }

        public void Dispose()
        {
            _hooks[_method].Remove(_manipulator);
            Apply(_method);
        }

        private static void Apply(MethodBase method)
        {
            _harmony.Unpatch(method, HarmonyPatchType.Transpiler, _harmony.Id);
            if (_hooks[method].Count > 0)
                _harmony.Patch(method, transpiler: new HarmonyMethod(typeof(ILHook).GetMethod(nameof(Transpiler), BindingFlags.NonPublic | BindingFlags.Static)));
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase original)
        {
            var context = new ILContext(original.Name);
            List<CodeInstruction> codes = instructions.ToList();
            var targets = new Dictionary<Label, Instruction>();
            foreach (CodeInstruction code in codes)
            {
                Instruction instruction = Instruction.Create(CecilOpCodes.Nop);
                instruction.OpCode = _toCecil[code.opcode.Value];
                instruction.Operand = code.operand is MemberInfo member ? context.Import(member) : code.operand;
                foreach (Label label in code.labels) targets[label] = instruction;
                context.Instrs.Add(instruction);
            }
            foreach (Instruction instruction in context.Instrs)
            {
                if (instruction.Operand is Label label) instruction.Operand = targets[label];
                if (instruction.Operand is Label[] labels) instruction.Operand = labels.Select(l => targets[l]).ToArray();
            }

            foreach (ILContext.Manipulator manipulator in _hooks[original]) manipulator(context);

            var labelOf = new Dictionary<Instruction, Label>();
            Label LabelOf(Instruction target) => labelOf.TryGetValue(target, out Label l) ? l : labelOf[target] = generator.DefineLabel();
            var result = new List<CodeInstruction>();
            foreach (Instruction instruction in context.Instrs)
            {
                object operand = instruction.Operand;
                if (operand is Instruction target) operand = LabelOf(target);
                else if (operand is Instruction[] many) operand = many.Select(LabelOf).ToArray();
                else if (operand is MemberReference reference) operand = context.members[reference];
                result.Add(new CodeInstruction(_toEmit[instruction.OpCode.Value], operand));
            }
            for (int i = 0; i < result.Count; i++)
                if (labelOf.TryGetValue(context.Instrs[i], out Label label)) result[i].labels.Add(label);
            return result;
        }
    }
}

namespace MonoMod.Cil
{
    public enum MoveType { Before, After }

    public class ILContext
    {
        public delegate void Manipulator(ILContext il);

        private static readonly ModuleDefinition _module = ModuleDefinition.CreateModule("ILContext", ModuleKind.Dll);
        // Each imported reference and the member it stands for, to turn the result back.
        internal readonly Dictionary<MemberReference, MemberInfo> members = new Dictionary<MemberReference, MemberInfo>();

        internal ILContext(string name)
        {
            // Here Method is a bare static void method that carries only the original's name, with
            // no parameters, locals or declaring type. In MonoMod it is the hooked method's full
            // definition.
            Method = new MethodDefinition(name, Mono.Cecil.MethodAttributes.Static, _module.TypeSystem.Void);
        }

        public MethodDefinition Method { get; }
        public Mono.Collections.Generic.Collection<Instruction> Instrs => Method.Body.Instructions;

        internal MemberReference Import(MemberInfo member)
        {
            MemberReference reference = member is FieldInfo field ? _module.ImportReference(field)
                : member is MethodBase method ? _module.ImportReference(method)
                : (MemberReference)_module.ImportReference((Type)member);
            members[reference] = member;
            return reference;
        }
    }

    public class ILCursor
    {
        private readonly ILContext _context;

        public ILCursor(ILContext context) { _context = context; }

        public int Index { get; set; }
        public Instruction Next => Index < _context.Instrs.Count ? _context.Instrs[Index] : null;

        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            for (int i = Index; i + predicates.Length <= _context.Instrs.Count; i++)
                if (predicates.Select((match, k) => match(_context.Instrs[i + k])).All(b => b))
                {
                    Index = moveType == MoveType.Before ? i : i + predicates.Length;
                    return true;
                }
            return false;
        }

        public ILCursor Emit(CecilOpCode opcode) => Insert(Instruction.Create(opcode));

        // Only a static method: it is called directly.
        public ILCursor EmitDelegate<T>(T target) where T : Delegate
        {
            return Insert(Instruction.Create(CecilOpCodes.Call, (MethodReference)_context.Import(target.Method)));
        }

        private ILCursor Insert(Instruction instruction)
        {
            _context.Instrs.Insert(Index++, instruction);
            return this;
        }
    }

    public static class ILPatternMatchingExt
    {
        public static bool MatchLdsfld(this Instruction instruction, out FieldReference field)
        {
            field = instruction.OpCode == CecilOpCodes.Ldsfld ? (FieldReference)instruction.Operand : null;
            return field != null;
        }

        public static bool MatchCallOrCallvirt(this Instruction instruction, out MethodReference method)
        {
            method = instruction.OpCode == CecilOpCodes.Call || instruction.OpCode == CecilOpCodes.Callvirt ? (MethodReference)instruction.Operand : null;
            return method != null;
        }
    }
}

namespace MonoMod.Utils
{
    // The method as Cecil reads it from its assembly file.
    public class DynamicMethodDefinition : IDisposable
    {
        private readonly ModuleDefinition _module;

        public DynamicMethodDefinition(MethodBase method)
        {
            _module = ModuleDefinition.ReadModule(method.Module.FullyQualifiedName);
            Definition = (MethodDefinition)_module.LookupToken(method.MetadataToken);
        }

        public MethodDefinition Definition { get; }

        public void Dispose() => _module.Dispose();
    }
}
