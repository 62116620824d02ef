/*
 * Harmony transpiler for the setup coroutines that replaces each call to
 * Foyer.SetUpCharacterCallbacks with a call to FilterSelection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace Zennolia.CharacterDisabler
{
    public sealed partial class CharacterDisabler
    {
        private static IEnumerable<CodeInstruction> AfterSetup(IEnumerable<CodeInstruction> instructions)
        {
            bool replaced = false;
            foreach (CodeInstruction found in instructions)
            {
                if (found.operand is MethodInfo m && m.DeclaringType == typeof(Foyer) && m.Name == "SetUpCharacterCallbacks")
                {
                    replaced = true;
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(CharacterDisabler), "FilterSelection"));
                    continue;
                }
                yield return found;
            }
            // Throws if no call was replaced, so a method without that call is never left
            // unfiltered.
            if (!replaced) throw new InvalidOperationException("Breach setup call was not found; refusing an incomplete patch.");
        }
    }
}
