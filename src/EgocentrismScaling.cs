using System;
using System.Linq;
using System.Reflection;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using Mono.Cecil;
using Mono.Cecil.Cil;
using RoR2;
using UnityEngine;

namespace ArtifactOfEgo
{
    // Makes Egocentrism's conversion interval scale with stack count.
    //
    // Every read of LunarSunBehavior.secondsPerTransform inside FixedUpdate is replaced with a call
    // that returns the scaled interval:
    //     interval = secondsPerTransform / N ^ P
    // where N is the effective Egocentrism stack count and P is the "Conversion Scaling" config
    // (P = 1 is fully linear: 2 stacks -> twice as fast). P = 0 leaves vanilla untouched.
    //
    // Fail safely: if the target field or method is moved in a game update, the hook is skipped and the
    // game stays vanilla.
    internal static class EgocentrismScaling
    {
        private const string BehaviourTypeName = "LunarSunBehavior";
        private const string IntervalFieldName = "secondsPerTransform";
        /// <summary>
        /// Used only if reading the live field throws.
        /// </summary>
        private const float FallbackInterval = 60f;

        private static ILHook _hook;
        private static FieldInfo _intervalField;
        private static int _patchedCount;

        internal static void Init()
        {
            // Matched by simple name only; the first hit in the game assembly is used, whatever
            // its namespace.
            Type behaviourType = typeof(CharacterBody).Assembly.GetTypes()
                .FirstOrDefault(t => t.Name == BehaviourTypeName);

            if (behaviourType == null)
            {
                EgoPlugin.Log.LogError("Could not find " + BehaviourTypeName + ". Egocentrism scaling is disabled (vanilla behaviour).");
                return;
            }

            // Looked up as a static field only, which ReadBaseInterval's GetValue(null) relies on.
            _intervalField = behaviourType.GetField(IntervalFieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo fixedUpdate = behaviourType.GetMethod("FixedUpdate", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);

            if (_intervalField == null || fixedUpdate == null)
            {
                EgoPlugin.Log.LogError(BehaviourTypeName + " no longer has " + IntervalFieldName + " or FixedUpdate. Egocentrism scaling is disabled (vanilla behaviour).");
                return;
            }

            // ILHook runs Manipulate during construction, so the counter is reset first and
            // checked right after.
            _patchedCount = 0;
            _hook = new ILHook(fixedUpdate, Manipulate);

            if (_patchedCount == 0)
            {
                // Disposing the hook when nothing was patched leaves FixedUpdate as it was.
                _hook.Dispose();
                _hook = null;
                EgoPlugin.Log.LogError("FixedUpdate no longer reads " + IntervalFieldName + ". Egocentrism scaling is disabled (vanilla behaviour).");
                return;
            }

            EgoPlugin.Log.LogInfo("Egocentrism scaling active: patched " + _patchedCount + " read(s) of " + IntervalFieldName + ".");
        }

        // Replace every ldsfld of secondsPerTransform with a call returning the scaled interval.
        private static void Manipulate(ILContext il)
        {
            var cursor = new ILCursor(il);

            while (cursor.TryGotoNext(MoveType.Before, x => x.MatchLdsfld(out FieldReference field) && field.Name == IntervalFieldName))
            {
                // The instruction is rewritten in place rather than removed, so any branch that
                // targeted it still lands on the start of the new sequence. The stack shape is
                // unchanged, since one float is still pushed.
                cursor.Next.OpCode = OpCodes.Ldarg_0;
                cursor.Next.Operand = null;        // 'this' is the LunarSunBehavior

                // Stepping past it places the call after ldarg.0, and the next search cannot match
                // this same spot again.
                cursor.Index++;                    // now just after the original ldsfld instruction
                cursor.EmitDelegate<Func<MonoBehaviour, float>>(GetInterval);

                _patchedCount++;
            }
        }

        // Called every FixedUpdate in place of the old constant field.
        private static float GetInterval(MonoBehaviour behaviour)
        {
            // Read the live field each call, so a changed vanilla value is always respected
            // rather than cached at init.
            float baseInterval = ReadBaseInterval();

            // The config keeps this in 0..1. Zero or below means vanilla.
            float exponent = EgoPlugin.ScalingExponent.Value;
            if (exponent <= 0f) return baseInterval;

            CharacterBody body = behaviour.GetComponent<CharacterBody>();
            if (!body || !body.inventory) return baseInterval;

            int stacks = body.inventory.GetItemCountEffective(DLC1Content.Items.LunarSun);
            // One stack gives N^P = 1 anyway. With a 60 s base and the default P = 0.3, 10 stacks
            // give 10^0.3 ≈ 2.0, or about 30 s.
            if (stacks <= 1) return baseInterval;   // first (or zero) stack uses the vanilla interval

            return baseInterval / Mathf.Pow(stacks, exponent);
        }

        private static float ReadBaseInterval()
        {
            try
            {
                return (float)_intervalField.GetValue(null);
            }
            catch (Exception) { return FallbackInterval; }
        }
    }
}
