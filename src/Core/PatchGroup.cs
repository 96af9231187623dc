using System;
using HarmonyLib;

namespace PeldeBex.Core
{
    /// <summary>
    /// Harmony classes that stand or fall together under one Harmony id.
    /// </summary>
    internal sealed class PatchGroup
    {
        public readonly string Name;
        public bool Applied { get; private set; }

        private PatchGroup(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Patches every class. When one fails, the patches made so far are undone, so the group
        /// is either whole or absent, and Applied stays false.
        /// </summary>
        public static PatchGroup Apply(ModInfo mod, string name, params Type[] classes)
        {
            PatchGroup group = new PatchGroup(name);
            Harmony harmony = new Harmony(mod.HarmonyId(name));
            foreach (Type type in classes)
            {
                try
                {
                    harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception e)
                {
                    harmony.UnpatchAll(harmony.Id);
                    Log.Error("Could not patch " + type.Name + " for " + name + ", so none of it is on: "
                        + (e.InnerException ?? e).Message);
                    return group;
                }
            }
            group.Applied = true;
            return group;
        }
    }
}
